/*
 * Lets the player fit roof parts from RoofPlan one at a time. The constructor builds a line guide
 * for every part. Each frame, Tick selects the eligible part nearest the mouse. A click calls
 * Begin, which shows a raised preview. Holding the button feeds Advance, which lowers the preview
 * and finally records the part and spawns its finished object. Begin, Advance and Cancel share
 * active, pending, progress and hammer. Support checks read the brick set passed in together with
 * Installed. Remove and AllowsBrickRemoval stop either side from losing a support that the other
 * still needs. Restore rebuilds the finished objects from a saved id set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Brickwork
{
    public sealed class RoofWorkshop
    {
        /// <summary>
        /// Ids of committed parts. Advance, Remove and Restore always change this together with
        /// built, which holds the object for each id.
        /// </summary>
        public readonly HashSet<int> Installed = new HashSet<int>();
        /// <summary>
        /// Held by reference and only read here, so bricks placed or removed elsewhere show up in
        /// the next support check.
        /// </summary>
        private readonly HashSet<int> bricks;
        private readonly Dictionary<int, GameObject> built = new Dictionary<int, GameObject>();
        private readonly List<LineRenderer> guides = new List<LineRenderer>();
        private readonly Material timber, ready, locked, preview, pad, metal;
        private readonly Material[] clay = new Material[5];
        /// <summary>
        /// Tile meshes cached per part id, so the preview, the finished piece and later reinstalls
        /// share one mesh.
        /// </summary>
        private readonly Dictionary<int, Mesh> tileMeshes = new Dictionary<int, Mesh>();
        private readonly Camera camera;
        private readonly WorkshopSound sound;
        private readonly Action<string> tell;
        private readonly Action<int> committed;
        /// <summary>
        /// selected is recomputed on every Tick, with -1 meaning none. active is the part being
        /// fixed, with -1 meaning idle; Working, Status and Hint branch on it.
        /// </summary>
        private int selected = -1, active = -1;
        private GameObject pending;
        /// <summary>
        /// progress runs from 0 to 1 over the hold. hammer counts down the seconds until the next
        /// tap sound.
        /// </summary>
        private float progress, hammer;
        public bool Working => active >= 0;
        public string StageProgress
        {
            get
            {
                // Counts installed parts per kind (0–6) and reports the first kind still short of
                // its total. For example, 31 kind-0 and 10 kind-1 parts give the second message
                // with 10/16.
                int[] counts = new int[7];
                foreach (int id in Installed) counts[RoofPlan.Parts[id].kind]++;
                if (counts[0] < 31) return $"骨架 {counts[0]}/31";
                if (counts[1] < 16) return $"挂瓦条 {counts[1]}/16";
                if (counts[2] < 224) return $"铺瓦 {counts[2]}/224 · 从屋檐向上";
                if (counts[3] < 14) return $"屋脊瓦 {counts[3]}/14";
                if (counts[4] < 4) return $"博风板 {counts[4]}/4";
                if (counts[5] < 32) return $"山墙边瓦 {counts[5]}/32";
                return $"脊瓦封头 {counts[6]}/2";
            }
        }
        public string Status => active >= 0
            ? $"固定 {RoofPlan.Parts[active].name} · {progress:P0}"
            : selected >= 0 ? RoofPlan.Parts[selected].name : "骨架 → 铺瓦 → 博风板 → 边瓦 → 封头";
        public string Hint => active < 0
            ? "单击亮色引导对位，再按住固定。灰线表示支承尚未完成。"
            : "对位完成：在构件上按住左键固定；Esc 取消";
        /// <summary>
        /// Unlit guide material built from the "Guide" shader in Resources and tinted through
        /// _BaseColor.
        /// </summary>
        private static Material Guide(Color color)
        {
            Material material = new Material(Resources.Load<Shader>("Guide"));
            material.SetColor("_BaseColor", color);
            return material;
        }
        public RoofWorkshop(HashSet<int> bricks, Camera camera, WorkshopSound sound, Action<string> tell, Action<int> committed)
        {
            this.bricks = bricks; this.camera = camera; this.sound = sound; this.tell = tell; this.committed = committed;
            timber = WorkshopArt.Wood();
            for (int i = 0; i < clay.Length; i++) clay[i] = WorkshopArt.RoofClay(i);
            pad = WorkshopArt.Lit("Bearing pad", new Color(0.62f, 0.61f, 0.56f), 0.85f);
            metal = WorkshopArt.Lit("Fixing straps", new Color(0.22f, 0.24f, 0.25f), 0.85f);
            ready = Guide(new Color(0.42f, 0.88f, 0.68f)); locked = Guide(new Color(0.48f, 0.55f, 0.59f)); preview = Guide(new Color(1f, 0.76f, 0.33f));
            // Guides are added in Parts order, and Refresh looks them up by part.id, so ids must
            // match list positions.
            foreach (RoofPlan.Part part in RoofPlan.Parts)
            {
                LineRenderer line = new GameObject(part.name + " guide").AddComponent<LineRenderer>();
                if (part.kind >= 2)
                {
                    // Tile-like parts get a closed outline. side is a horizontal offset of 0.43 ×
                    // width perpendicular to a→b, so a 0.2 wide tile is outlined 0.086 either
                    // side. The fifth point repeats the first to close the loop.
                    Vector3 side = Quaternion.LookRotation((part.b - part.a).normalized) * Vector3.right * (part.width * 0.43f);
                    line.positionCount = 5;
                    line.SetPositions(new[] { part.a - side, part.a + side, part.b + side, part.b - side, part.a - side });
                }
                else
                {
                    line.positionCount = 2;
                    line.SetPositions(new[] { part.a, part.b });
                }
                line.startWidth = line.endWidth = part.kind >= 2 ? 0.006f : 0.012f;
                line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
                guides.Add(line);
            }
            // Guides start hidden until a caller refreshes them with enabled set.
            Refresh(false, true);
        }
        /// <summary>
        /// Builds a root at the part's midpoint with a child shaped by kind: kind 4 is a board box,
        /// kinds 2, 3, 5 and 6 use a tile mesh, and the rest are timber boxes. With collider true
        /// it is a finished piece tagged with RoofMarker so Distance can recognise it. With false
        /// it is a preview with its colliders removed, so raycasts pass through it.
        /// </summary>
        private GameObject Create(int id, Material material, bool collider)
        {
            RoofPlan.Part part = RoofPlan.Parts[id];
            GameObject root = new GameObject(part.name);
            root.transform.position = (part.a + part.b) / 2;
            GameObject item;
            if (part.kind == 4)
            {
                item = WorkshopArt.Box(part.name, (part.a + part.b) / 2, new Vector3(part.width, part.thickness, Vector3.Distance(part.a, part.b)), material, root.transform);
                item.transform.rotation = Quaternion.LookRotation((part.b - part.a).normalized, Vector3.forward);
                if (collider) item.AddComponent<RoofMarker>().Id = id; else UnityEngine.Object.Destroy(item.GetComponent<Collider>());
            }
            else if (part.kind >= 2)
            {
                item = new GameObject(part.name); item.transform.SetParent(root.transform, false);
                item.transform.rotation = Quaternion.LookRotation((part.b - part.a).normalized, Vector3.up);
                if (!tileMeshes.TryGetValue(id, out Mesh tileMesh))
                {
                    // Kind 6 gets an end-cap mesh. Other tiles get a mesh whose length is the a→b
                    // distance, with the flag set for kind 3.
                    tileMesh = part.kind == 6 ? RoofTileMesh.EndCap(part.width, 0.024f)
                        : RoofTileMesh.Create(part.width, Vector3.Distance(part.a, part.b), part.kind == 3);
                    tileMeshes[id] = tileMesh;
                }
                item.AddComponent<MeshFilter>().sharedMesh = tileMesh;
                // Finished tiles use a clay variant picked from their id, so the timber material
                // that Advance passes only reaches timber and boards.
                item.AddComponent<MeshRenderer>().sharedMaterial = collider ? clay[WorkshopArt.Variant(id, clay.Length)] : material;
                if (part.kind == 5)
                {
                    // Picks the local side that points along endSign on world z, so the downstand
                    // hangs on the outer edge. Its 0.018 thickness is inset by half, 0.009, from
                    // that edge.
                    float outerSide = Vector3.Dot(item.transform.right, Vector3.forward * part.endSign) > 0 ? 1f : -1f;
                    GameObject downstand = WorkshopArt.Box("Edge tile downstand", Vector3.zero, new Vector3(0.018f, 0.1f, Vector3.Distance(part.a, part.b)),
                        item.GetComponent<MeshRenderer>().sharedMaterial, item.transform);
                    downstand.transform.localPosition = new Vector3(outerSide * (part.width / 2 - 0.009f), -0.045f, 0);
                    downstand.transform.localRotation = Quaternion.identity;
                    if (collider) downstand.AddComponent<RoofMarker>().Id = id; else UnityEngine.Object.Destroy(downstand.GetComponent<Collider>());
                }
                if (collider) { item.AddComponent<MeshCollider>().sharedMesh = tileMesh; item.AddComponent<RoofMarker>().Id = id; }
            }
            else
            {
                item = WorkshopArt.Box(part.name, (part.a + part.b) / 2, new Vector3(part.edgeRafter ? part.width : part.thickness, part.edgeRafter ? part.depth : part.thickness, Vector3.Distance(part.a, part.b)), material, root.transform);
                item.transform.rotation = RoofPlan.TimberRotation(part);
                if (collider) item.AddComponent<RoofMarker>().Id = id; else UnityEngine.Object.Destroy(item.GetComponent<Collider>());
            }
            // Parts 0–4 get bearing pads and straps at z = ±1.4375, the same wall lines as
            // WallPlan walls 0 and 1. They are added only to finished pieces, and their colliders
            // are removed so they don't block picking.
            if (id < 5 && collider)
                foreach (float side in new[] { -1.4375f, 1.4375f })
                {
                    Vector3 support = new Vector3(part.a.x, part.a.y, side);
                    UnityEngine.Object.Destroy(WorkshopArt.Box("Levelled bearing", support - Vector3.up * 0.075f, new Vector3(0.14f, 0.03f, 0.16f), pad, root.transform).GetComponent<Collider>());
                    UnityEngine.Object.Destroy(WorkshopArt.Box("Fixing strap", support + Vector3.up * 0.065f, new Vector3(0.14f, 0.008f, 0.025f), metal, root.transform).GetComponent<Collider>());
                    foreach (int edge in new[] { -1, 1 })
                        UnityEngine.Object.Destroy(WorkshopArt.Box("Strap leg", support + new Vector3(edge * 0.066f, -0.01f, 0), new Vector3(0.008f, 0.15f, 0.025f), metal, root.transform).GetComponent<Collider>());
                }
            return root;
        }
        /// <summary>
        /// A guide is shown only when enabled and visible, not installed, not active, and, for kind
        /// 2 and up, supported. Unsupported timber guides stay visible but use the grey locked
        /// material.
        /// </summary>
        public void Refresh(bool enabled, bool visible)
        {
            foreach (RoofPlan.Part part in RoofPlan.Parts)
            {
                LineRenderer line = guides[part.id];
                line.gameObject.SetActive(enabled && visible && !Installed.Contains(part.id) && part.id != active && (part.kind < 2 || RoofPlan.Supported(part.id, bricks, Installed)));
                line.sharedMaterial = RoofPlan.Supported(part.id, bricks, Installed) ? ready : locked;
            }
        }
        /// <summary>
        /// Returns the screen-pixel distance from the mouse to the part's projected segment, or
        /// float.MaxValue when the part is behind the camera or blocked.
        /// </summary>
        private float Distance(int id)
        {
            RoofPlan.Part part = RoofPlan.Parts[id];
            Vector3 a = camera.WorldToScreenPoint(part.a), b = camera.WorldToScreenPoint(part.b);
            // A z at or below zero means that endpoint is behind the camera, where the projection
            // is meaningless.
            if (a.z <= 0 || b.z <= 0) return float.MaxValue;
            // Parts hidden behind other geometry from the camera are not selectable.
            Vector2 projected = b - a;
            Vector2 mouse = Input.mousePosition;
            // t is the clamped projection of the mouse onto the segment. A mouse beyond b gives t
            // = 1, so the distance is measured to b.
            float t = Mathf.Clamp01(Vector2.Dot(mouse - (Vector2)a, projected) / Mathf.Max(0.001f, projected.sqrMagnitude));
            Vector3 target = Vector3.Lerp(part.a, part.b, t);
            Vector3 ray = target - camera.transform.position;
            // The ray stops 0.08 short of the target point. Anything hit before that must carry
            // this part's own RoofMarker, or the part counts as blocked.
            if (Physics.Raycast(camera.transform.position, ray.normalized, out RaycastHit struck, ray.magnitude - 0.08f))
            {
                RoofMarker marker = struck.collider.GetComponent<RoofMarker>();
                if (!marker || marker.Id != id) return float.MaxValue;
            }
            return Vector2.Distance(mouse, (Vector2)a + projected * t);
        }
        /// <summary>
        /// While fixing, holding within 32 px advances the hold. Otherwise the nearest eligible
        /// part within 18 px is selected, and a click begins it. With instant set, Advance(1)
        /// finishes at once, because 1/0.9 clamps progress to 1.
        /// </summary>
        public void Tick(bool usable, bool visible, bool instant = false)
        {
            selected = -1;
            if (!usable) return;
            if (active >= 0)
            {
                // Skipping the press frame means the click that called Begin adds no progress.
                if (Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) && Distance(active) < 32) Advance(Time.deltaTime);
                return;
            }
            float closest = 18;
            foreach (RoofPlan.Part part in RoofPlan.Parts)
            {
                // Unsupported timber parts stay selectable, so clicking one reaches the branch
                // below that explains what is missing.
                if (Installed.Contains(part.id) || (part.kind >= 2 && !RoofPlan.Supported(part.id, bricks, Installed))) continue;
                float distance = Distance(part.id);
                if (distance < closest) { closest = distance; selected = part.id; }
            }
            if (selected >= 0 && Input.GetMouseButtonDown(0))
            {
                if (Begin(selected)) { if (instant) Advance(1); }
                else
                {
                    RoofPlan.Part part = RoofPlan.Parts[selected]; string missing = "";
                    // Names only the first uninstalled dependency. If all are installed, the
                    // failure must come from wall support, so the wall message is shown.
                    foreach (int id in part.dependencies) if (!Installed.Contains(id)) { missing = RoofPlan.Parts[id].name; break; }
                    tell(missing.Length > 0 ? "先安装：" + missing : "先砌好这根檩条两端下方的山墙砖位。");
                }
                Refresh(true, visible);
            }
        }
        /// <summary>
        /// Refuses while another part is active, or when the part is already installed or
        /// unsupported. The preview starts 0.06 above its final place.
        /// </summary>
        public bool Begin(int id)
        {
            if (Working || Installed.Contains(id) || !RoofPlan.Supported(id, bricks, Installed)) return false;
            active = id; progress = 0; hammer = 0; pending = Create(id, preview, false); pending.transform.position += Vector3.up * 0.06f;
            tell("已对位：" + RoofPlan.Parts[id].name + "，按住左键固定。"); return true;
        }
        /// <summary>
        /// A full hold takes 0.9 s. The preview lowers linearly, so after 0.45 s progress is 0.5
        /// and the lift is 0.03. A tap plays every 0.25 s, with the tile sound for tiles and the
        /// wood sound for timber and kind-4 boards.
        /// </summary>
        public void Advance(float seconds)
        {
            if (active < 0) return;
            // Support is rechecked on every call because bricks can be removed between frames.
            if (!RoofPlan.Supported(active, bricks, Installed)) { Cancel(); tell("支承已改变，请先补齐支承再安装。"); return; }
            progress = Mathf.Clamp01(progress + seconds / 0.9f);
            RoofPlan.Part part = RoofPlan.Parts[active];
            pending.transform.position = (part.a + part.b) / 2 + Vector3.up * (0.06f * (1 - progress));
            hammer -= seconds;
            if (hammer <= 0) { if (part.kind >= 2 && part.kind != 4) sound.TileTap(); else sound.WoodTap(); hammer = .25f; }
            if (progress < 1) return;
            // id is copied before Cancel resets active. The committed callback runs after
            // Installed and built already hold the part.
            int id = active; Installed.Add(id); built.Add(id, Create(id, timber, true)); Cancel(); committed(id);
            tell(id < 5 ? "檩条已嵌入预留槽。可切回砌墙，继续补砌山墙。"
                : Installed.Count == RoofPlan.Parts.Count ? "屋面完成！挂瓦条、两坡瓦片和屋脊瓦都已安装。"
                : "已固定：" + part.name + "。可继续选择亮色构件。");
        }
        /// <summary>
        /// Destroys the preview and clears placement state. With nothing active it only resets the
        /// fields.
        /// </summary>
        public void Cancel() { if (pending) UnityEngine.Object.Destroy(pending); pending = null; active = -1; progress = 0; }
        /// <summary>
        /// RoofPlan.CanRemove decides whether any installed part still relies on this one. Success
        /// also cancels any placement in progress.
        /// </summary>
        public bool Remove(int id)
        {
            if (!RoofPlan.CanRemove(id, Installed)) { tell("还有构件依赖它，请先拆除上方或相连的构件。"); return false; }
            Installed.Remove(id); UnityEngine.Object.Destroy(built[id]); built.Remove(id); Cancel(); return true;
        }
        /// <summary>
        /// Returns false while any installed part lists this brick key among its wallSupports.
        /// </summary>
        public bool AllowsBrickRemoval(int key)
        {
            foreach (int id in Installed)
                foreach (int support in RoofPlan.Parts[id].wallSupports)
                    if (support == key) return false;
            return true;
        }
        /// <summary>
        /// Rebuilds from the given ids with no support checks, and leaves the guides as they were.
        /// </summary>
        public void Restore(HashSet<int> valid)
        {
            Cancel(); foreach (GameObject item in built.Values) UnityEngine.Object.Destroy(item); built.Clear(); Installed.Clear();
            foreach (int id in valid) { Installed.Add(id); built.Add(id, Create(id, timber, true)); }
        }
    }
    /// <summary>
    /// Tags colliders of finished pieces with their part id for Distance's occlusion test.
    /// </summary>
    public sealed class RoofMarker : MonoBehaviour { public int Id; }
}
