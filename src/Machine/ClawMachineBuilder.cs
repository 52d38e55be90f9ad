/*
 * Assembles a complete claw machine at runtime from cube, cylinder and sphere primitives under one
 * root placed at the given pose, and returns a BuiltClawMachineRefs holding the transforms and
 * components other code drives. Build first makes eight materials through the material helpers,
 * whose shader lookups fall back step by step so they work whether HDRP or built-in shaders are
 * loaded. Shapes come from CreateBox and CreateCylinder, which remove the default collider unless
 * asked to keep it. The claw is a nested transform chain handed to a ClawAssembly. The interaction
 * trigger borrows its hover icons from triggers already in the scene through FindHandHoverIcon.
 */
using System.Collections.Generic;
using LethalClawMachine.Physics;
using UnityEngine;

namespace LethalClawMachine.Machine;

public static class ClawMachineBuilder
{
    // Claw machine built entirely from Unity primitives. No AssetBundle loading,
    // no external model files. The grab center point and prize pit geometry are
    // the tuning anchors.
    private const int InteractableLayer = 9;

    public static BuiltClawMachineRefs Build(int machineIndex, ClawTierSettings tier, Vector3 worldPos, Quaternion worldRot)
    {
        // The root name joins tier and index, so machine 2 of a tier T becomes
        // LethalClawMachine_T_2; nothing here checks that the name is unique.
        GameObject root = new GameObject($"LethalClawMachine_{tier.Tier}_{machineIndex}");
        root.transform.position = worldPos;
        root.transform.rotation = worldRot;

        // Each call makes new material instances, and every shape given the same variable shares
        // that one instance through sharedMaterial. Editing glowMat later would therefore recolor
        // the neon strips, scrap slot glow, joystick ball and hub ring all at once.
        Material bodyMat = CreateOpaqueMat(new Color(0.11f, 0.12f, 0.15f), 0.65f, 0.45f);
        Material accentMat = CreateOpaqueMat(tier.PrimaryColor, 0.35f, 0.55f);
        Material railMat = CreateOpaqueMat(new Color(0.78f, 0.80f, 0.85f), 0.9f, 0.78f);
        Material glowMat = CreateEmissiveMat(tier.GlowColor, 2.8f);
        Material neonMat = CreateEmissiveMat(new Color(1f, 0.15f, 0.12f), 2.2f);
        Material pitMat = CreateOpaqueMat(new Color(0.16f, 0.17f, 0.21f), 0.2f, 0.35f);
        // The 0.13 alpha is what lets the walls read as see-through once CreateGlassMat switches
        // the shader to transparent blending.
        Material glassMat = CreateGlassMat(new Color(0.72f, 0.88f, 1f, 0.13f));
        // prizeMat goes on no shape here; it leaves Build only as FallbackPrizeMat in the returned
        // refs.
        Material prizeMat = CreateOpaqueMat(tier.GlowColor, 0.3f, 0.6f);

        // BaseCabinet is visual only. Its collision comes from the hidden box below, which spans y
        // 0 to 1.18 (0.59 ± 0.59), while the visible cabinet spans 0 to 1.52.
        CreateBox("BaseCabinet", root.transform, new Vector3(0f, 0.76f, 0f), new Vector3(1.4f, 1.52f, 1.16f), bodyMat, false);
        GameObject baseLowerCollider = CreateBox("BaseLowerCollider", root.transform, new Vector3(0f, 0.59f, 0f), new Vector3(1.38f, 1.18f, 1.14f), bodyMat, true);
        // With its renderer off, the box adds collision without drawing a second surface inside
        // BaseCabinet.
        baseLowerCollider.GetComponent<MeshRenderer>().enabled = false;
        CreateBox("FrontPanel", root.transform, new Vector3(0.16f, 0.75f, -0.592f), new Vector3(0.96f, 1.174f, 0.02f), accentMat, false);
        CreateBox("PickupBayFrame", root.transform, new Vector3(-0.43f, 0.73f, -0.592f), new Vector3(0.42f, 0.44f, 0.02f), railMat, false);
        CreateBox("PickupBayInterior", root.transform, new Vector3(-0.43f, 0.73f, -0.606f), new Vector3(0.36f, 0.38f, 0.01f), bodyMat, false);
        CreateBox("PickupTrayShelf", root.transform, new Vector3(-0.43f, 0.51f, -0.71f), new Vector3(0.44f, 0.05f, 0.22f), bodyMat, true);
        CreateBox("BaseNeonFront", root.transform, new Vector3(0f, 1.43f, -0.592f), new Vector3(1.41f, 0.03f, 0.02f), glowMat, false);

        // Everything under UpperCabinet sits 0.62 higher in root space than its local y shows. For
        // example, the pit floor at local 0.935 is 1.555 above the root.
        GameObject upper = new GameObject("UpperCabinet");
        upper.transform.SetParent(root.transform, false);
        upper.transform.localPosition = new Vector3(0f, 0.62f, 0f);
        Transform upperT = upper.transform;
        CreateBox("ControlDeck", upperT, new Vector3(0f, 0.88f, -0.715f), new Vector3(1.38f, 0.1f, 0.26f), accentMat, true);

        CreateCylinder("JoystickBase", upperT, new Vector3(-0.18f, 0.935f, -0.69f), new Vector3(0.09f, 0.015f, 0.09f), bodyMat, false);
        // The shaft and ball hang off a separate empty pivot at the top of JoystickBase. Rotating
        // JoystickPivot, which is returned in the refs, therefore tilts both together about the
        // base rather than about their own centers.
        GameObject joystickPivot = new GameObject("JoystickPivot");
        joystickPivot.transform.SetParent(upperT, false);
        joystickPivot.transform.localPosition = new Vector3(-0.18f, 0.94f, -0.69f);
        CreateCylinder("JoystickShaft", joystickPivot.transform, new Vector3(0f, 0.055f, 0f), new Vector3(0.018f, 0.055f, 0.018f), railMat, false);
        // There is no sphere helper, so the ball is made directly and handled the way the helpers
        // would handle it: its collider is removed and glowMat is shared onto it.
        GameObject joystickBallGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        joystickBallGo.name = "JoystickBall";
        joystickBallGo.transform.SetParent(joystickPivot.transform, false);
        joystickBallGo.transform.localPosition = new Vector3(0f, 0.12f, 0f);
        joystickBallGo.transform.localScale = Vector3.one * 0.065f;
        Object.Destroy(joystickBallGo.GetComponent<Collider>());
        joystickBallGo.GetComponent<MeshRenderer>().sharedMaterial = glowMat;

        CreateCylinder("DropButtonRim", upperT, new Vector3(0.18f, 0.935f, -0.69f), new Vector3(0.11f, 0.015f, 0.11f), railMat, false);
        // Only the cap is kept and returned as DropButtonVisual, so it can be moved apart from its
        // rim.
        GameObject dropButtonVisual = CreateCylinder("DropButtonCap", upperT, new Vector3(0.18f, 0.955f, -0.69f), new Vector3(0.085f, 0.02f, 0.085f), neonMat, false);
        CreateBox("ScrapSlotPlate", upperT, new Vector3(0.48f, 0.935f, -0.69f), new Vector3(0.14f, 0.015f, 0.12f), railMat, false);
        CreateBox("ScrapSlotGlow", upperT, new Vector3(0.48f, 0.945f, -0.69f), new Vector3(0.08f, 0.008f, 0.025f), glowMat, false);

        // The glass, pillars and neon all size from these bounds. The height is 2.06 - 0.92 = 1.14
        // and the center is (0.92 + 2.06) / 2 = 1.49, so each full-height piece spans exactly 0.92
        // to 2.06.
        float cabinetBottomY = 0.92f;
        float cabinetTopY = 2.06f;
        float cabinetHeight = cabinetTopY - cabinetBottomY;
        float cabinetCenterY = (cabinetBottomY + cabinetTopY) * 0.5f;
        // These are the x,z corners of the glass box; the panes at x ±0.67 and z ±0.55 line up
        // with them.
        Vector2[] footprint =
        {
            new Vector2(-0.67f, -0.55f),
            new Vector2(0.67f, -0.55f),
            new Vector2(-0.67f, 0.55f),
            new Vector2(0.67f, 0.55f),
        };
        for (int i = 0; i < footprint.Length; i++)
        {
            CreateBox($"CornerPillar_{i}", upperT, new Vector3(footprint[i].x, cabinetCenterY, footprint[i].y), new Vector3(0.07f, cabinetHeight, 0.07f), accentMat, true);
            // Neon strips are pulled inward to 93% in x and 92% in z, so corner (0.67, 0.55) gives
            // (0.623, 0.506), inside the pillar. Being 0.08 shorter, they span 0.96 to 2.02.
            CreateBox($"CornerNeon_{i}", upperT, new Vector3(footprint[i].x * 0.93f, cabinetCenterY, footprint[i].y * 0.92f), new Vector3(0.02f, cabinetHeight - 0.08f, 0.02f), glowMat, false);
        }

        // The panes keep their colliders, so they act as solid walls around the pit as well as
        // being see-through.
        CreateBox("GlassFront", upperT, new Vector3(0f, cabinetCenterY, -0.55f), new Vector3(1.26f, cabinetHeight, 0.02f), glassMat, true);
        CreateBox("GlassBack", upperT, new Vector3(0f, cabinetCenterY, 0.55f), new Vector3(1.26f, cabinetHeight, 0.02f), glassMat, true);
        CreateBox("GlassLeft", upperT, new Vector3(-0.67f, cabinetCenterY, 0f), new Vector3(0.02f, cabinetHeight, 1.02f), glassMat, true);
        CreateBox("GlassRight", upperT, new Vector3(0.67f, cabinetCenterY, 0f), new Vector3(0.02f, cabinetHeight, 1.02f), glassMat, true);

        // Catch-floor: full footprint except a prize chute opening at the front-left.
        CreateBox("PitFloorRight", upperT, new Vector3(0.205f, 0.935f, 0f), new Vector3(0.89f, 0.04f, 1.06f), pitMat, true);
        // The two floor boxes leave exactly one hole. PitFloorRight covers x -0.24 to 0.65 at
        // every z from -0.53 to 0.53. This box covers x -0.65 to -0.24 only for z -0.14 to 0.53.
        // That leaves x -0.65 to -0.24, z -0.53 to -0.14 open.
        CreateBox("PitFloorBackLeft", upperT, new Vector3(-0.445f, 0.935f, 0.195f), new Vector3(0.41f, 0.04f, 0.67f), pitMat, true);
        // The rims stand on the hole's two inner edges, at x -0.24 and z -0.14, and rise from the
        // floor top at 0.955 to 1.215. The left and front glass panes close the hole's other two
        // sides.
        CreateBox("ChuteRimRight", upperT, new Vector3(-0.24f, 1.085f, -0.335f), new Vector3(0.025f, 0.26f, 0.39f), railMat, true);
        CreateBox("ChuteRimBack", upperT, new Vector3(-0.4525f, 1.085f, -0.14f), new Vector3(0.395f, 0.26f, 0.025f), railMat, true);

        // Trigger volume below the chute opening.
        GameObject chuteSensorGo = new GameObject("PrizeChuteSensor");
        // The sensor box spans y 0.54 to 0.78, wholly under the floor top at 0.955. It covers x
        // -0.64 to -0.24 and z -0.525 to -0.145, matching the hole, so objects dropping through
        // the opening fall into it.
        chuteSensorGo.transform.SetParent(upperT, false);
        chuteSensorGo.transform.localPosition = new Vector3(-0.44f, 0.66f, -0.335f);
        BoxCollider chuteTrigger = chuteSensorGo.AddComponent<BoxCollider>();
        chuteTrigger.isTrigger = true;
        chuteTrigger.size = new Vector3(0.40f, 0.24f, 0.38f);
        PrizeChuteSensor chuteSensor = chuteSensorGo.AddComponent<PrizeChuteSensor>();

        // The canopy's collider spans y 2.06 to 2.38, sitting directly on top of the glass and
        // pillars.
        CreateBox("TopCanopy", upperT, new Vector3(0f, 2.22f, 0f), new Vector3(1.44f, 0.32f, 1.2f), bodyMat, true);
        CreateBox("MarqueeFrame", upperT, new Vector3(0f, 2.22f, -0.61f), new Vector3(1.36f, 0.24f, 0.02f), accentMat, false);
        CreateBox("MarqueeNeonTop", upperT, new Vector3(0f, 2.36f, -0.615f), new Vector3(1.4f, 0.03f, 0.02f), glowMat, false);
        CreateBox("MarqueeNeonBottom", upperT, new Vector3(0f, 2.08f, -0.615f), new Vector3(1.4f, 0.03f, 0.02f), glowMat, false);

        GameObject lightGo = new GameObject("InteriorLight");
        lightGo.transform.SetParent(upperT, false);
        lightGo.transform.localPosition = new Vector3(0f, 1.92f, 0f);
        // The light is tinted 45% of the way from white to the tier glow. A pure red glow, for
        // example, gives (1, 0.55, 0.55).
        Light interiorLight = lightGo.AddComponent<Light>();
        interiorLight.type = LightType.Point;
        interiorLight.color = Color.Lerp(Color.white, tier.GlowColor, 0.45f);
        interiorLight.range = 3.2f;
        interiorLight.intensity = 18f;

        // Each level of the claw moves everything beneath it: root, MovingRailZ, CarriageX,
        // ClawHub, then the three prong mounts and pivots. Moving RailZ carries the carriage,
        // cable and hub with it, while moving CarriageX carries only what hangs below the
        // carriage.
        GameObject clawRoot = new GameObject("ClawAssemblyRoot");
        clawRoot.transform.SetParent(upperT, false);
        // The claw rails sit at local y 2.0, just below the canopy underside at 2.06.
        clawRoot.transform.localPosition = new Vector3(0f, 2f, 0f);
        ClawAssembly claw = clawRoot.AddComponent<ClawAssembly>();

        CreateBox("FixedRailLeft", clawRoot.transform, new Vector3(-0.62f, 0f, 0f), new Vector3(0.03f, 0.03f, 1.02f), railMat, false);
        CreateBox("FixedRailRight", clawRoot.transform, new Vector3(0.62f, 0f, 0f), new Vector3(0.03f, 0.03f, 1.02f), railMat, false);

        GameObject railZ = new GameObject("MovingRailZ");
        railZ.transform.SetParent(clawRoot.transform, false);
        CreateBox("RailZBar", railZ.transform, Vector3.zero, new Vector3(1.24f, 0.035f, 0.035f), railMat, false);
        GameObject carriageX = new GameObject("CarriageX");
        carriageX.transform.SetParent(railZ.transform, false);
        CreateBox("CarriageBox", carriageX.transform, Vector3.zero, new Vector3(0.14f, 0.07f, 0.14f), accentMat, false);
        // A primitive cylinder is 2 units tall at scale 1. A y scale of 0.07 therefore makes the
        // cable 0.14 long, hanging from 0 to -0.14 under the carriage.
        GameObject cable = CreateCylinder("Cable", carriageX.transform, new Vector3(0f, -0.07f, 0f), new Vector3(0.018f, 0.07f, 0.018f), bodyMat, false);

        GameObject clawHub = new GameObject("ClawHub");
        clawHub.transform.SetParent(carriageX.transform, false);
        // Physics never moves a kinematic body. The prong colliders are children with no Rigidbody
        // of their own, so they join this body as one compound collider that moves only when
        // script moves it. Interpolation smooths its rendered motion between physics steps.
        Rigidbody hubRb = clawHub.AddComponent<Rigidbody>();
        hubRb.isKinematic = true;
        hubRb.interpolation = RigidbodyInterpolation.Interpolate;
        CreateCylinder("ClawHubCore", clawHub.transform, Vector3.zero, new Vector3(0.11f, 0.045f, 0.11f), railMat, false);
        CreateCylinder("ClawHubRing", clawHub.transform, new Vector3(0f, -0.02f, 0f), new Vector3(0.125f, 0.012f, 0.125f), glowMat, false);

        GameObject grabCenter = new GameObject("GrabCenterPoint");
        grabCenter.transform.SetParent(clawHub.transform, false);
        // GrabCenterPoint sits 0.17 below the hub, close to the lower prong links, whose centers
        // are 0.03 + 0.145 = 0.175 below the hub.
        grabCenter.transform.localPosition = new Vector3(0f, -0.17f, 0f);

        // Three prongs with two collidable links each put six entries in the list, matching its
        // starting capacity.
        Transform[] pivots = new Transform[3];
        var colliders = new List<Collider>(6);
        for (int i = 0; i < 3; i++)
        {
            float angle = i * 120f;
            GameObject mount = new GameObject($"ProngMount_{i}");
            mount.transform.SetParent(clawHub.transform, false);
            // Mounts are spaced 120° apart. The offset (0, -0.03, 0.052) is turned about y, so for
            // i = 1 it becomes about (0.045, -0.03, -0.026). The mount is turned by the same angle
            // so its local +z points outward from the hub.
            mount.transform.localPosition = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, -0.03f, 0.052f);
            mount.transform.localRotation = Quaternion.Euler(0f, angle, 0f);

            // The pivot is an unrotated child of the mount, so rotating it swings both links about
            // the mount point while the mount keeps its outward heading.
            GameObject pivot = new GameObject($"ProngPivot_{i}");
            pivot.transform.SetParent(mount.transform, false);
            pivots[i] = pivot.transform;

            GameObject upperLink = CreateBox("ProngUpper", pivot.transform, new Vector3(0f, -0.055f, 0.025f), new Vector3(0.022f, 0.12f, 0.022f), railMat, true);
            // The upper link is tilted -22° about x and the lower link +28°, which gives each
            // prong a bend.
            upperLink.transform.localRotation = Quaternion.Euler(-22f, 0f, 0f);
            Collider upperCol = upperLink.GetComponent<Collider>();
            if (upperCol != null)
            {
                colliders.Add(upperCol);
            }
            GameObject lowerLink = CreateBox("ProngLower", pivot.transform, new Vector3(0f, -0.145f, 0.022f), new Vector3(0.022f, 0.11f, 0.022f), railMat, true);
            lowerLink.transform.localRotation = Quaternion.Euler(28f, 0f, 0f);
            Collider lowerCol = lowerLink.GetComponent<Collider>();
            if (lowerCol != null)
            {
                colliders.Add(lowerCol);
            }
        }

        // All seven references are assigned before Configure(tier) is called, so they are already
        // in place when it runs.
        claw.RailZ = railZ.transform;
        claw.CarriageX = carriageX.transform;
        claw.CableVisual = cable.transform;
        claw.ClawHub = clawHub.transform;
        claw.ProngPivots = pivots;
        claw.ProngColliders = colliders.ToArray();
        claw.GrabCenterPoint = grabCenter.transform;
        claw.Configure(tier);

        // The object initializer sets the layer and tag on creation. Unity rejects a tag that is
        // not defined in the project's tag list.
        GameObject triggerGo = new GameObject("ClawInteractTrigger") { layer = InteractableLayer, tag = "InteractTrigger" };
        triggerGo.transform.SetParent(upperT, false);
        triggerGo.transform.localPosition = new Vector3(0f, 1.24f, -0.68f);
        BoxCollider trigger = triggerGo.AddComponent<BoxCollider>();
        trigger.size = new Vector3(1.32f, 1.18f, 0.58f);
        trigger.isTrigger = true;
        InteractTrigger interact = triggerGo.AddComponent<InteractTrigger>();
        // Every event field gets a fresh instance, so none is left null on a component created at
        // runtime rather than loaded from a scene.
        interact.onInteract = new InteractEvent();
        interact.onInteractEarly = new InteractEvent();
        interact.onInteractEarlyOtherClients = new InteractEvent();
        interact.onStopInteract = new InteractEvent();
        interact.holdingInteractEvent = new InteractEventFloat();
        // If no icon is found, the trigger keeps whatever icon it already had, because null
        // results are not assigned.
        Sprite handIcon = FindHandHoverIcon(out Sprite disabledHandIcon);
        if (handIcon != null)
        {
            interact.hoverIcon = handIcon;
        }
        if (disabledHandIcon != null)
        {
            interact.disabledHoverIcon = disabledHandIcon;
        }
        // The free-play setting is read only once, here. Changing it after a machine is built does
        // not update that machine's tip in this code.
        interact.hoverTip = ClawConfig.FreePlayMode.Value ? "Play Claw Machine (FREE PLAY) : [E]" : "This game requires scrap!";
        interact.disabledHoverTip = "This game requires scrap!";
        interact.interactable = true;
        interact.oneHandedItemAllowed = true;
        interact.twoHandedItemAllowed = true;
        // A single press triggers the interaction, and a 0.6 second cooldown separates
        // interactions.
        interact.holdInteraction = false;
        interact.interactCooldown = true;
        interact.cooldownTime = 0.6f;

        GameObject cameraAnchor = new GameObject("CameraAnchor");
        cameraAnchor.transform.SetParent(upperT, false);
        // The camera anchor sits 1.36 in front of the cabinet center, 0.81 ahead of the front
        // glass at -0.55, and is pitched 14° downward toward the pit.
        cameraAnchor.transform.localPosition = new Vector3(0f, 1.58f, -1.36f);
        cameraAnchor.transform.localRotation = Quaternion.Euler(14f, 0f, 0f);

        // This point is parented to the root, not the upper cabinet, so its 0.05 height is near
        // the root's base rather than 0.62 higher.
        GameObject playerStandPoint = new GameObject("PlayerStandPoint");
        playerStandPoint.transform.SetParent(root.transform, false);
        playerStandPoint.transform.localPosition = new Vector3(0f, 0.05f, -1.30f);
        playerStandPoint.transform.localRotation = Quaternion.identity;

        GameObject pickupSpawnPoint = new GameObject("PrizePickupSpawnPoint");
        pickupSpawnPoint.transform.SetParent(root.transform, false);
        // The spawn point shares x -0.43 with the pickup bay and tray shelf but lies further
        // forward in z.
        pickupSpawnPoint.transform.localPosition = new Vector3(-0.43f, 0.96f, -0.96f);

        // Build adds no children to this container; it is only handed back in the refs.
        GameObject prizesContainer = new GameObject("PrizesContainer");
        prizesContainer.transform.SetParent(upperT, false);

        // The test box reaches 0.40 above and below its 1.80 center, so it spans y 1.40 to 2.20, x
        // -0.48 to 0.64 and z -0.40 to 0.50.
        return new BuiltClawMachineRefs
        {
            Root = root,
            Claw = claw,
            ChuteSensor = chuteSensor,
            InteractTrigger = interact,
            JoystickPivot = joystickPivot.transform,
            DropButtonVisual = dropButtonVisual.transform,

            CameraAnchor = cameraAnchor.transform,
            PlayerStandPoint = playerStandPoint.transform,
            PrizePickupSpawnPoint = pickupSpawnPoint.transform,
            PrizesContainer = prizesContainer.transform,
            InteriorLight = interiorLight,
            FallbackPrizeMat = prizeMat,
            // Test volume spanning the pit floor up into the canopy.
            PitCenterLocal = new Vector3(0.08f, 1.80f, 0.05f),
            PitHalfExtents = new Vector3(0.56f, 0.40f, 0.45f)
        };
    }

    /// <summary>
    /// The search runs over all InteractTriggers, inactive ones included. It returns the first
    /// hover icon whose name contains hand or grab, ignoring case; failing that, the first hover
    /// icon seen. Only when no trigger has any hover icon does it return the first loaded Sprite
    /// named with handicon. Triggers from machines built earlier can be among those scanned.
    /// </summary>
    private static Sprite FindHandHoverIcon(out Sprite disabledIcon)
    {
        // disabledIcon is cleared first so every path leaves the out parameter assigned. It is
        // taken from the first trigger that has both icons, and the early return stops the search,
        // so it can stay null even if later triggers had one.
        disabledIcon = null;
        Sprite best = null;

        InteractTrigger[] existing = Object.FindObjectsOfType<InteractTrigger>(true);
        for (int i = 0; i < existing.Length; i++)
        {
            if (existing[i] == null || existing[i].hoverIcon == null)
            {
                continue;
            }

            if (disabledIcon == null && existing[i].disabledHoverIcon != null)
            {
                disabledIcon = existing[i].disabledHoverIcon;
            }

            // A null sprite name becomes an empty string, which matches neither word. A sprite
            // named HandIcon lowercases to handicon and returns at once.
            string name = existing[i].hoverIcon.name?.ToLowerInvariant() ?? "";
            if (name.Contains("hand") || name.Contains("grab"))
            {
                return existing[i].hoverIcon;
            }

            // Only the first non-matching icon is kept as the fallback; later ones never replace
            // it.
            if (best == null)
            {
                best = existing[i].hoverIcon;
            }
        }

        if (best == null)
        {
            // Resources.FindObjectsOfTypeAll also finds sprites that no scene object uses,
            // including loaded assets.
            Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            for (int i = 0; i < sprites.Length; i++)
            {
                if (sprites[i] == null || string.IsNullOrEmpty(sprites[i].name))
                {
                    continue;
                }

                if (sprites[i].name.ToLowerInvariant().Contains("handicon"))
                {
                    return sprites[i];
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Unity primitives come with a collider, which is destroyed unless withCollider is true.
    /// Object.Destroy is deferred, so the collider still exists until the end of the current frame.
    /// A null mat leaves the primitive's default material in place.
    /// </summary>
    private static GameObject CreateBox(string name, Transform parent, Vector3 localPos, Vector3 localScale, Material mat, bool withCollider)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;
        if (!withCollider)
        {
            Object.Destroy(go.GetComponent<Collider>());
        }

        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        if (renderer != null && mat != null)
        {
            renderer.sharedMaterial = mat;
        }
        return go;
    }

    /// <summary>
    /// This matches CreateBox but for a cylinder primitive. Because the cylinder is 2 units tall at
    /// scale 1, scale y is half the visible height.
    /// </summary>
    private static GameObject CreateCylinder(string name, Transform parent, Vector3 localPos, Vector3 localScale, Material mat, bool withCollider)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;
        if (!withCollider)
        {
            Object.Destroy(go.GetComponent<Collider>());
        }

        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        if (renderer != null && mat != null)
        {
            renderer.sharedMaterial = mat;
        }
        return go;
    }

    /// <summary>
    /// Returns the first of HDRP Lit, Standard and Sprites/Default that Shader.Find locates; only
    /// the last lookup can make the result null.
    /// </summary>
    private static Shader FindLitShader()
    {
        Shader hdrp = Shader.Find("HDRP/Lit");
        if (hdrp != null)
        {
            return hdrp;
        }
        Shader standard = Shader.Find("Standard");
        if (standard != null)
        {
            return standard;
        }
        return Shader.Find("Sprites/Default");
    }

    /// <summary>
    /// mat.color is set alongside _BaseColor so both the Standard-style main color and the HDRP
    /// base color get the tint. The HasProperty checks let one routine serve whichever shader was
    /// found, skipping settings that shader lacks.
    /// </summary>
    private static Material CreateOpaqueMat(Color color, float metallic, float smoothness)
    {
        Shader shader = FindLitShader();
        Material mat = new Material(shader);
        mat.color = color;
        if (mat.HasProperty("_BaseColor"))
        {
            mat.SetColor("_BaseColor", color);
        }
        if (mat.HasProperty("_Metallic"))
        {
            mat.SetFloat("_Metallic", metallic);
        }
        if (mat.HasProperty("_Smoothness"))
        {
            mat.SetFloat("_Smoothness", smoothness);
        }
        return mat;
    }

    private static Material CreateEmissiveMat(Color glowColor, float intensity)
    {
        // Emission is the color scaled by intensity, so (1, 0.15, 0.12) at 2.2 gives (2.2, 0.33,
        // 0.264). It is written under both the HDRP property names and the built-in
        // _EmissionColor, each with its keyword, so whichever the shader has takes effect.
        Material mat = CreateOpaqueMat(glowColor, 0.1f, 0.8f);
        Color emissive = glowColor * intensity;
        if (mat.HasProperty("_EmissiveColor"))
        {
            mat.SetColor("_EmissiveColor", emissive);
            mat.EnableKeyword("_EMISSIVE_COLOR_MAP");
        }
        if (mat.HasProperty("_UseEmissiveIntensity"))
        {
            mat.SetFloat("_UseEmissiveIntensity", 1f);
        }
        if (mat.HasProperty("_EmissiveIntensity"))
        {
            mat.SetFloat("_EmissiveIntensity", intensity);
        }
        if (mat.HasProperty("_EmissionColor"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emissive);
        }
        return mat;
    }

    private static Material CreateGlassMat(Color tint)
    {
        // The glass prefers HDRP Unlit and falls back to the lit shader chain. The _SurfaceType
        // check below then picks the HDRP transparency setup or the built-in one.
        Shader shader = Shader.Find("HDRP/Unlit");
        if (shader == null)
        {
            shader = FindLitShader();
        }
        Material mat = new Material(shader);
        mat.color = tint;
        if (mat.HasProperty("_UnlitColor"))
        {
            mat.SetColor("_UnlitColor", tint);
        }
        if (mat.HasProperty("_BaseColor"))
        {
            mat.SetColor("_BaseColor", tint);
        }
        if (mat.HasProperty("_Smoothness"))
        {
            mat.SetFloat("_Smoothness", 0.92f);
        }
        if (mat.HasProperty("_Metallic"))
        {
            mat.SetFloat("_Metallic", 0.05f);
        }
        if (mat.HasProperty("_SurfaceType"))
        {
            // HDRP transparent surface setup.
            mat.SetFloat("_SurfaceType", 1f);
            // Makes the surface transparent with alpha blending and no depth writes. Turning off
            // the GBuffer, depth, shadow and motion-vector passes means the glass draws only in
            // the forward passes and casts no shadow. Queue 3000 is Unity's transparent queue,
            // drawn after opaque geometry.
            mat.SetFloat("_BlendMode", 0f);
            mat.SetFloat("_AlphaCutoffEnable", 0f);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_TransparentZWrite", 0f);
            mat.SetFloat("_ZTestGBuffer", 4f);
            mat.SetFloat("_ZTestDepthEqualForOpaque", 4f);
            mat.SetFloat("_SrcBlend", 5f);
            mat.SetFloat("_DstBlend", 10f);
            mat.SetFloat("_AlphaSrcBlend", 1f);
            mat.SetFloat("_AlphaDstBlend", 10f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.EnableKeyword("_BLENDMODE_ALPHA");
            mat.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            mat.SetShaderPassEnabled("GBuffer", false);
            mat.SetShaderPassEnabled("DepthOnly", false);
            mat.SetShaderPassEnabled("ShadowCaster", false);
            mat.SetShaderPassEnabled("MotionVectors", false);
            mat.SetShaderPassEnabled("Forward", true);
            mat.SetShaderPassEnabled("ForwardOnly", true);
            mat.renderQueue = 3000;
        }
        else
        {
            // Built-in Standard shader fallback.
            mat.SetFloat("_Mode", 3f);
            // Blends source alpha against one minus source alpha with depth writes off. Of the
            // three blend keywords, only the alpha-blend one is enabled, and the material moves
            // into the transparent queue so it draws after opaque geometry.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.renderQueue = 3000;
        }
        return mat;
    }
}
