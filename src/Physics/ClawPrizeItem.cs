/*
 * Makes a GameObject into a physical claw prize. Initialize derives a weight from the item, adds a
 * Rigidbody and box collider, and tries to build a visual copy of the item's prefab meshes,
 * falling back to a cube. That copy is made by MirrorVisualHierarchy, then scaled and centered,
 * and the box collider is refit to it while the object is briefly moved to the origin for
 * measurement. While the prize is neither gripped nor scored, FixedUpdate checks about every 0.75
 * s whether it has left the pit area and places it back inside.
 */
using UnityEngine;

namespace LethalClawMachine.Physics
{
    public class ClawPrizeItem : MonoBehaviour
    {
        public Item ScrapItem { get; private set; }
        public int ItemListIndex { get; private set; }
        public int BasePrizeValue { get; private set; }
        public float WeightLbs { get; private set; }
        public float NormalizedWeight { get; private set; }

        public Rigidbody Body { get; private set; }
        public Collider PrizeCollider { get; private set; }

        /// <summary>
        /// Set by the claw while holding the prize; pauses the bounds check.
        /// </summary>
        public bool IsGripped { get; set; }
        /// <summary>
        /// Once set, the claw skips the prize when grabbing and the bounds check stops.
        /// </summary>
        public bool HasScored { get; set; }

        /// <summary>
        /// Pit center and half sizes are in _machineRoot's local space.
        /// </summary>
        private Vector3 _pitCenterLocal;
        private Vector3 _pitHalfExtents;
        private Transform _machineRoot;
        private float _boundsCheckTimer;

        /// <summary>
        /// Adds the Rigidbody, collider and visuals to this object, so it is meant to run once per
        /// prize.
        /// </summary>
        public void Initialize(
            Item item,
            int itemListIndex,
            int prizeValue,
            Transform machineRoot,
            Vector3 pitCenterLocal,
            Vector3 pitHalfExtents,
            Material fallbackMaterial)
        {
            ScrapItem = item;
            ItemListIndex = itemListIndex;
            BasePrizeValue = prizeValue;
            _machineRoot = machineRoot;
            _pitCenterLocal = pitCenterLocal;
            _pitHalfExtents = pitHalfExtents;

            // Weight is (item weight - 1) times 105, at least 0, or 12 with no item; an item
            // weight of 1.2 gives 21 lbs and a normalized weight of 0.2625.
            WeightLbs = item != null ? Mathf.Max(0f, (item.weight - 1f) * 105f) : 12f;
            NormalizedWeight = Mathf.Clamp01(WeightLbs / 80f);

            // Rigidbody mass scales with the item weight
            Body = gameObject.AddComponent<Rigidbody>();
            // Mass runs from 0.55 to 2.25; normalized 0.2625 gives about 1.0.
            Body.mass = Mathf.Lerp(0.55f, 2.25f, NormalizedWeight);
            Body.drag = 0.55f;
            Body.angularDrag = 1.6f;
            Body.maxDepenetrationVelocity = 1.8f;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            Body.interpolation = RigidbodyInterpolation.Interpolate;

            BoxCollider bc = gameObject.AddComponent<BoxCollider>();
            // This starting cube size stays only when no scrap visual is built;
            // TryBuildScrapVisual refits it.
            bc.size = new Vector3(0.16f, 0.16f, 0.16f); // Homogeneous base colliders stabilize behavioral responses across diverse shapes
            PrizeCollider = bc;

            // Each prize gets its own material; friction is averaged with the other surface and
            // bounce takes the lower value.
            PhysicMaterial phys = new PhysicMaterial("ClawPrizePhysMat")
            {
                dynamicFriction = 0.72f,
                staticFriction = 0.8f,
                bounciness = 0.06f,
                frictionCombine = PhysicMaterialCombine.Average,
                bounceCombine = PhysicMaterialCombine.Minimum
            };
            bc.material = phys;

            if (!TryBuildScrapVisual(item))
            {
                GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                mesh.name = "FallbackPrizeVisual";
                mesh.transform.SetParent(transform, false);
                mesh.transform.localScale = Vector3.one * 0.18f;

                // The cube's own collider is removed so only the box collider above touches the
                // world.
                Destroy(mesh.GetComponent<Collider>());
                if (fallbackMaterial != null)
                {
                    MeshRenderer mr = mesh.GetComponent<MeshRenderer>();
                    if (mr != null) mr.sharedMaterial = fallbackMaterial;
                }
            }
        }

        /// <summary>
        /// Returns false, leaving nothing behind, when the item has no prefab or the copy holds no
        /// mesh.
        /// </summary>
        private bool TryBuildScrapVisual(Item item)
        {
            if (item == null || item.spawnPrefab == null) return false;

            // Create VisualRoot under the prize
            GameObject visualRoot = new GameObject("VisualRoot");
            visualRoot.transform.SetParent(transform, false);

            GameObject prefabRoot = new GameObject("PrefabRoot");
            prefabRoot.transform.SetParent(visualRoot.transform, false);
            prefabRoot.transform.localPosition = Vector3.zero;
            // The copy's root takes the prefab root's rotation and scale but not its position;
            // children keep their local transforms.
            prefabRoot.transform.localRotation = item.spawnPrefab.transform.localRotation;
            prefabRoot.transform.localScale = item.spawnPrefab.transform.localScale;

            // Deep mirror visual hierarchy while stripping original colliders and physics scripts
            int meshesCopied = MirrorVisualHierarchy(item.spawnPrefab.transform, prefabRoot.transform, true);
            if (meshesCopied == 0)
            {
                Destroy(visualRoot);
                return false;
            }

            // Measure bounds by temporarily aligning the transform at the origin
            Quaternion origRot = transform.rotation;
            Vector3 origPos = transform.position;
            // Renderer bounds are in world space, so the prize is moved to the origin unrotated
            // for them to line up with its own axes.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            // Start visual scale at 0.48 and normalize geometric dimensions
            visualRoot.transform.localScale = Vector3.one * 0.48f;

            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasMesh = false;
            MeshRenderer[] renderers = visualRoot.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer mr in renderers)
            {
                if (!hasMesh)
                {
                    bounds = mr.bounds;
                    hasMesh = true;
                }
                else
                {
                    bounds.Encapsulate(mr.bounds);
                }
            }

            if (hasMesh)
            {
                // Bounding max dimension clamps to 0.28m to fit cleanly and tightly within the prong structure
                float maxDim = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
                // Bounds are measured at scale 0.48; a largest side of 0.56 gives normScale 0.5
                // and final scale 0.24, while 0.28 or less keeps 0.48.
                float normScale = (maxDim > 0.28f) ? (0.28f / maxDim) : 1.0f;
                float finalScale = 0.48f * normScale;
                visualRoot.transform.localScale = Vector3.one * finalScale;

                // Adjust intrinsic offset so physical geometric center resides at absolute {0,0,0}
                visualRoot.transform.localPosition = -(bounds.center * normScale);

                BoxCollider bc = GetComponent<BoxCollider>();
                if (bc != null)
                {
                    Vector3 finalDim = bounds.size * normScale;
                    // Each collider side follows the scaled mesh but stays within 0.055..0.28,
                    // centered on the origin.
                    bc.size = new Vector3(
                        Mathf.Clamp(finalDim.x, 0.055f, 0.28f),
                        Mathf.Clamp(finalDim.y, 0.055f, 0.28f),
                        Mathf.Clamp(finalDim.z, 0.055f, 0.28f)
                    );
                }
            }

            // The original pose is restored after the measurement.
            transform.SetPositionAndRotation(origPos, origRot);

            return true;
        }

        /// <summary>
        /// Copies meshes depth-first into new empty objects, returning how many were copied.
        /// Non-root nodes whose names contain scan, trigger or collider are skipped with their
        /// whole subtree.
        /// </summary>
        private static int MirrorVisualHierarchy(Transform src, Transform dstParent, bool isRoot)
        {
            string nameLower = src.name != null ? src.name.ToLowerInvariant() : "";
            if (!isRoot)
            {
                if (nameLower.Contains("scan") || nameLower.Contains("trigger") || nameLower.Contains("collider"))
                {
                    return 0;
                }
            }

            Transform currentDst;
            if (isRoot)
            {
                // The root reuses the given parent, whose rotation and scale the caller already
                // set.
                currentDst = dstParent;
            }
            else
            {
                currentDst = new GameObject(src.name).transform;
                currentDst.SetParent(dstParent, false);
                currentDst.localPosition = src.localPosition;
                currentDst.localRotation = src.localRotation;
                currentDst.localScale = src.localScale;
            }

            int count = 0;
            MeshFilter srcMf = src.GetComponent<MeshFilter>();
            MeshRenderer srcMr = src.GetComponent<MeshRenderer>();
            // Only an enabled renderer with a mesh is copied; skinned meshes are drawn as plain
            // meshes, without bones.
            if (srcMf != null && srcMf.sharedMesh != null && srcMr != null && srcMr.enabled)
            {
                MeshFilter dstMf = currentDst.gameObject.AddComponent<MeshFilter>();
                dstMf.sharedMesh = srcMf.sharedMesh;

                MeshRenderer dstMr = currentDst.gameObject.AddComponent<MeshRenderer>();
                dstMr.sharedMaterials = srcMr.sharedMaterials;

                // Mirrored copies cast no shadows
                dstMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                count++;
            }
            else
            {
                SkinnedMeshRenderer smr = src.GetComponent<SkinnedMeshRenderer>();
                if (smr != null && smr.sharedMesh != null && smr.enabled)
                {
                    MeshFilter dstMf = currentDst.gameObject.AddComponent<MeshFilter>();
                    dstMf.sharedMesh = smr.sharedMesh;

                    MeshRenderer dstMr = currentDst.gameObject.AddComponent<MeshRenderer>();
                    dstMr.sharedMaterials = smr.sharedMaterials;
                    dstMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    count++;
                }
            }

            for (int i = 0; i < src.childCount; i++)
            {
                count += MirrorVisualHierarchy(src.GetChild(i), currentDst, false);
            }
            return count;
        }

        /// <summary>
        /// Puts a loose prize back into the pit if it ends up outside it.
        /// </summary>
        private void FixedUpdate()
        {
            if (IsGripped || HasScored || _machineRoot == null) return;

            _boundsCheckTimer += Time.fixedDeltaTime;
            // Checks run about every 0.75 s of fixed time, not every step.
            if (_boundsCheckTimer < 0.75f) return;
            _boundsCheckTimer = 0f;

            Vector3 localPos = _machineRoot.InverseTransformPoint(transform.position);
            Vector3 delta = localPos - _pitCenterLocal;

            // Allowed margins are 0.15 beyond the sides, 0.65 below the pit center and 1.5 above
            // it.
            bool outsideXZ = Mathf.Abs(delta.x) > (_pitHalfExtents.x + 0.15f) || Mathf.Abs(delta.z) > (_pitHalfExtents.z + 0.15f);
            bool fellBelow = localPos.y < (_pitCenterLocal.y - 0.65f);
            bool roseAbove = localPos.y > (_pitCenterLocal.y + 1.5f);

            if (outsideXZ || fellBelow || roseAbove)
            {
                // The new spot lies 0.35 above the pit center, between -0.4 and +0.6 of the half
                // size on X and Z.
                Vector3 safeSpot = new Vector3(
                    _pitCenterLocal.x + Random.Range(-_pitHalfExtents.x * 0.4f, _pitHalfExtents.x * 0.6f),
                    _pitCenterLocal.y + 0.35f,
                    _pitCenterLocal.z + Random.Range(-_pitHalfExtents.z * 0.4f, _pitHalfExtents.z * 0.6f)
                );

                transform.position = _machineRoot.TransformPoint(safeSpot);
                // Velocities are cleared so the prize does not keep the motion that carried it
                // out.
                Body.velocity = Vector3.zero;
                Body.angularVelocity = Vector3.zero;
            }
        }
    }
}
