/*
 * Wraps one reusable chunk object: a terrain MeshRenderer on the root and a water MeshRenderer on
 * a child object, each drawing its own dynamic mesh with 32-bit indices. The constructor builds
 * everything inactive. Acquire binds the slot to chunk coordinates and positions it, SetVisible
 * shows whichever parts have content, and Release deactivates it and marks it free for reuse.
 * Destroy frees both meshes and the object.
 */
using UnityEngine;
using UnityEngine.Rendering;
using FenleZo.Core;

namespace FenleZo.Render
{
    // One pooled chunk slot: a GameObject "chunk_<cx>_<cy>" with terrain + child water renderers and the two
    // pooled Meshes (assigned once at construction, never replaced).
    public sealed class TerrainChunkView
    {
        public readonly GameObject Go;
        public readonly Mesh TerrainMesh, WaterMesh;
        readonly MeshRenderer _terrainMr;
        readonly MeshRenderer _waterMr;
        readonly Transform _tf;
        readonly GameObject _waterGo;
        public int Cx { get; private set; }
        public int Cy { get; private set; }
        public bool InUse { get; private set; }

        public TerrainChunkView(Transform parent, Material terrainMat, Material waterMat, int serial)
        {
            Go = new GameObject("chunk_" + serial);
            Go.layer = parent.gameObject.layer; _tf = Go.transform; _tf.SetParent(parent, false);
            // UInt32 indices let the index count exceed 65535; MarkDynamic suits a mesh whose
            // buffers are rewritten each time the slot is reused.
            TerrainMesh = new Mesh { name = "terrain_" + serial }; TerrainMesh.MarkDynamic(); TerrainMesh.indexFormat = IndexFormat.UInt32;
            var tmf = Go.AddComponent<MeshFilter>(); tmf.sharedMesh = TerrainMesh;
            _terrainMr = Go.AddComponent<MeshRenderer>(); _terrainMr.sharedMaterial = terrainMat;
            _terrainMr.shadowCastingMode = ShadowCastingMode.On; _terrainMr.receiveShadows = true;
            _terrainMr.lightProbeUsage = LightProbeUsage.Off; _terrainMr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _terrainMr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // Water sits on a child so SetVisible can hide it by deactivating the child, while
            // terrain is hidden by disabling its renderer.
            _waterGo = new GameObject("water"); _waterGo.layer = Go.layer; _waterGo.transform.SetParent(_tf, false);
            WaterMesh = new Mesh { name = "water_" + serial }; WaterMesh.MarkDynamic(); WaterMesh.indexFormat = IndexFormat.UInt32;
            var wmf = _waterGo.AddComponent<MeshFilter>(); wmf.sharedMesh = WaterMesh;
            _waterMr = _waterGo.AddComponent<MeshRenderer>(); _waterMr.sharedMaterial = waterMat;
            _waterMr.shadowCastingMode = ShadowCastingMode.Off; _waterMr.receiveShadows = true;
            _waterMr.lightProbeUsage = LightProbeUsage.Off; _waterMr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _waterMr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            // Stays hidden until SetVisible activates it.
            Go.SetActive(false);
        }

        /// <summary>
        /// Sets localPosition, so originWorld is relative to the parent transform.
        /// </summary>
        public void Acquire(int cx, int cy, Vector3 originWorld) { Cx = cx; Cy = cy; InUse = true; Go.name = "chunk_" + cx + "_" + cy; _tf.localPosition = originWorld; }
        public void SetWaterReceiveShadows(bool on) { if (_waterMr != null) _waterMr.receiveShadows = on; }
        /// <summary>
        /// The root stays active if either part is shown, e.g. terrain=false, water=true keeps the
        /// root on with only the water drawn.
        /// </summary>
        public void SetVisible(bool terrain, bool water) { Go.SetActive(terrain || water); _terrainMr.enabled = terrain; _waterGo.SetActive(water); }
        public void Release() { InUse = false; Go.SetActive(false); Go.name = "chunk_pooled"; }

        /// <summary>
        /// Meshes made with new Mesh are not freed with the GameObject, so each is destroyed
        /// separately.
        /// </summary>
        public void Destroy() { if (TerrainMesh != null) Object.Destroy(TerrainMesh); if (WaterMesh != null) Object.Destroy(WaterMesh); if (Go != null) Object.Destroy(Go); }
    }
}
