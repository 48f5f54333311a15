/*
 * Runs the Unity scene for a brick-laying game in which the player builds a small house wall by
 * wall and then fits a timber roof. Every frame, Update moves the camera and picks the open slot
 * nearest the pointer. UpdateWork then steps that slot through three phases: spread mortar, place
 * a loose brick, press it level. Committed bricks go into the shared placed set and the undo
 * history. RebuildGuides then fills automatic pieces, drops visuals that are no longer placed and
 * lists the next targets. Save and Load write and read the brick keys and installed roof parts as
 * JSON, and four command-line test coroutines drive the same methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    public class Workshop : MonoBehaviour
    {
        /// <summary>
        /// The three steps for one brick, in order. Spread moves Mortar to Place, PlaceLoose moves
        /// Place to Press, and CancelWork, which also runs after a finished press, returns to
        /// Mortar.
        /// </summary>
        private enum Phase { Mortar, Place, Press }

        /// <summary>
        /// Keys of every brick in the wall, automatic pieces included; a key is split as code / 100
        /// for the row and code % 100 for the slot, so 305 is row 3, slot 5. This same set object
        /// is handed to RoofWorkshop, so the roof sees every change.
        /// </summary>
        private readonly HashSet<int> placed = new();
        /// <summary>
        /// One root GameObject per placed key, holding the brick and its joints; it is kept in step
        /// with placed by Spawn, Remove, Load and the cleanup in RebuildGuides.
        /// </summary>
        private readonly Dictionary<int, GameObject> visuals = new();
        /// <summary>
        /// Undo stack holding brick keys and roof entries stored as 10000 plus the part id, so roof
        /// part 2 is pushed as 10002.
        /// </summary>
        private readonly Stack<int> history = new();
        /// <summary>
        /// Thin target bars drawn around open slots; all are destroyed and redrawn on each
        /// RebuildGuides.
        /// </summary>
        private readonly List<GameObject> guides = new();
        /// <summary>
        /// Keys of slots that are empty, supported and not automatic, refilled by RebuildGuides;
        /// Update only lets the pointer pick from these.
        /// </summary>
        private readonly List<int> availableBricks = new();
        /// <summary>
        /// Line renderers of the house outline, created once and only shown or hidden afterwards.
        /// </summary>
        private readonly List<GameObject> outline = new();
        /// <summary>
        /// One lintel per wall opening, index 0 for the wall at negative z and 1 for the other,
        /// shown when WallPlan.BeamReady reports that wall ready.
        /// </summary>
        private readonly GameObject[] lintels = new GameObject[2];
        /// <summary>
        /// Meshes for lower-course bricks, keyed by brick width in millionths, so all bricks of
        /// equal width share one mesh.
        /// </summary>
        private readonly Dictionary<int, Mesh> cutBricks = new();
        /// <summary>
        /// Meshes for gable-course bricks, keyed by slot, since each is built from its own centre.
        /// </summary>
        private readonly Dictionary<int, Mesh> gableMeshes = new();
        // Gable joint meshes are cut at their slot too, so each is kept: slot key 4203 gives 8406
        // for its bed joint and 8407 for its head joint.
        private readonly Dictionary<int, Mesh> jointMeshes = new();
        /// <summary>
        /// The camera and listener that Start creates; Update and OnGUI return early while it is
        /// null.
        /// </summary>
        private Camera view;
        private WorkshopSound sound;
        private RoofWorkshop roof;
        /// <summary>
        /// When set, Update hands pointer input to the roof and skips brick picking, and
        /// RebuildGuides draws no brick targets.
        /// </summary>
        private bool roofMode;
        /// <summary>
        /// When set, one click on a highlighted slot lays the brick at once, skipping the mortar,
        /// place and press steps.
        /// </summary>
        private bool instantBricks;
        /// <summary>
        /// Set by any of the test flags; it freezes the camera, skips loading the player's save at
        /// start and blocks writes from a migration.
        /// </summary>
        private bool testMode;
        private Material[] clay;
        private Material mortarMat, guideMat, previewMat;
        private GameObject ghost, mortarPreview;
        /// <summary>
        /// target is the slot under the pointer (-1 for none) and row is its row; wet is the key of
        /// the slot being worked (-1 when idle). The pick loop does not run while wet is set, so
        /// row keeps the working brick's row until the cycle ends.
        /// </summary>
        private int target = -1, row, wet = -1;
        private Phase phase;
        private bool spreading, showGuides = true;
        /// <summary>
        /// spreadMin and spreadMax are fractions from 0 to 1 along the brick's length covered by
        /// mortar; pressProgress runs from 0 to 1; scrapeClock counts down to the next scrape
        /// sound.
        /// </summary>
        private float spreadMin, spreadMax, pressProgress, scrapeClock;
        /// <summary>
        /// Orbit camera state, also the Home reset values; the camera sits distance units from
        /// lookAt, turned by pitch and yaw.
        /// </summary>
        private float yaw = 28f, pitch = 35f, distance = 8.5f;
        private Vector3 lookAt = new Vector3(0, 1.05f, 0);
        /// <summary>
        /// The loose brick that exists only during the Press phase; CancelWork destroys it.
        /// </summary>
        private GameObject pending;
        private string notice = "基础已经准备好。从第一排砖开始。";
        /// <summary>
        /// Unscaled time until which the notice replaces the normal hint line.
        /// </summary>
        private float noticeUntil;
        private Font font;
        /// <summary>
        /// Bottom-line hint text for wall mode, chosen by instant mode first and by phase
        /// otherwise.
        /// </summary>
        private string StepHint => instantBricks
            ? "瞬间砌砖已开启：单击亮色砖位立即完成"
            : phase switch
            {
                Phase.Mortar => "按住左键，沿砖位左右拖动铺满砂浆",
                Phase.Place => "砂浆已铺好，单击放砖",
                _ => "按住砖块压实找平，松开可暂停",
            };
        /// <summary>
        /// Save is always written to this path; ReadPath may choose an older file for reading.
        /// </summary>
        private string SavePath => System.IO.Path.Combine(Application.persistentDataPath, "house-v6.json");
        // The newest existing save file is read; older versions are tried in turn.
        private string ReadPath => System.IO.File.Exists(SavePath)
            ? SavePath
            : System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "house-v5.json"))
                ? System.IO.Path.Combine(Application.persistentDataPath, "house-v5.json")
                : System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "house-v4.json"))
                    ? System.IO.Path.Combine(Application.persistentDataPath, "house-v4.json")
                    : System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "house-v3.json"))
                        ? System.IO.Path.Combine(Application.persistentDataPath, "house-v3.json")
                        : System.IO.Path.Combine(Application.persistentDataPath, "house-v2.json");

        /// <summary>
        /// Slot centre in world space: the x and z come from the plan cell, and y is BaseY plus r
        /// courses plus 0.0375. Row 2, for example, sits at BaseY + 2 * Course + 0.0375.
        /// </summary>
        private Vector3 Centre(int r, int s)
        {
            // WallPlan.Get gives the cell's position and whether it is turned.
            var cell = WallPlan.Get(r, s);
            return new Vector3(cell.x, WallPlan.BaseY + r * WallPlan.Course + 0.0375f, cell.z);
        }
        /// <summary>
        /// A turned cell is rotated 90 degrees about the vertical axis; all the local offsets below
        /// go through this rotation.
        /// </summary>
        private Quaternion Rotation(int r, int s) => Quaternion.Euler(0, WallPlan.Get(r, s).Turn ? 90 : 0, 0);
        /// <summary>
        /// Brick size is the cell width and course height minus one joint each, so a joint fits
        /// between neighbours; the depth is not reduced.
        /// </summary>
        private Vector3 Size(int r, int s) => new(WallPlan.CellWidth(r, s) - WallPlan.Joint, WallPlan.Course - WallPlan.Joint, WallPlan.Depth);
        /// <summary>
        /// Returns a cached mesh, so repeated calls for the ghost, the loose brick and the final
        /// brick do not rebuild geometry.
        /// </summary>
        private Mesh BrickMesh(int r, int s)
        {
            // Rows below BaseRows are plain bricks whose shape depends only on size.
            if (r < WallPlan.BaseRows)
            {
                // A width of 0.24 becomes the key 240000; rounding makes nearly equal floats share
                // one entry.
                int width = Mathf.RoundToInt(Size(r, s).x * 1000000);
                if (!cutBricks.TryGetValue(width, out var ordinary))
                {
                    ordinary = WorkshopArt.SoftBrick(Size(r, s));
                    cutBricks[width] = ordinary;
                }
                return ordinary;
            }
            // Gable bricks are built from the centre x and y, so two of the same width in
            // different places can differ and are cached per slot.
            int key = WallPlan.Key(r, s);
            if (!gableMeshes.TryGetValue(key, out var shaped))
            {
                Vector3 c = Centre(r, s);
                shaped = WorkshopArt.GableBrick(Size(r, s), c.x, c.y);
                gableMeshes.Add(key, shaped);
            }
            return shaped;
        }
        // A cut brick stays axis-aligned, so its broad collider is a sufficient target.
        // A trapezoid does not: its mesh collider gives Delete exactly that surface.
        private void ShapeBrick(GameObject brick, int r, int s)
        {
            // Sets the shared mesh and makes the collider fit the brick, so the Delete raycast and
            // the occlusion test in Update hit its real shape.
            Mesh mesh = BrickMesh(r, s);
            brick.GetComponent<MeshFilter>().sharedMesh = mesh;
            BoxCollider box = brick.GetComponent<BoxCollider>();
            if (r < WallPlan.BaseRows)
            {
                // Lower-course bricks keep their box collider, resized to the brick.
                box.size = Size(r, s);
                return;
            }
            // Destroy only takes effect at the end of the frame, so the box is disabled first to
            // take it out of physics at once.
            box.enabled = false;
            Destroy(box);
            // A mesh with no vertices gets no collider, so such a gable brick cannot be hit by a
            // raycast.
            if (mesh.vertexCount > 0) brick.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        private void Start()
        {
            // Each flag is matched as an exact whole argument.
            var commands = Environment.GetCommandLineArgs();
            bool loadTest = Array.IndexOf(commands, "--load-test") >= 0;
            // --load-test is counted as test mode too, so the start-up load below is skipped and
            // LoadTest does its own load.
            testMode = Array.IndexOf(commands, "--fast-wall-test") >= 0 || loadTest ||
                       Array.IndexOf(commands, "--smoke-test") >= 0 || Array.IndexOf(commands, "--roof-test") >= 0;
            if (testMode) Application.runInBackground = true; // deterministic Play Mode capture on a desktop
            Application.targetFrameRate = 60;
            WorkshopArt.Environment();
            // Six clay materials; bricks pick one through WorkshopArt.Variant on their key with 6
            // choices.
            clay = new Material[6];
            for (int i = 0; i < clay.Length; i++) clay[i] = WorkshopArt.Brick(i);
            mortarMat = WorkshopArt.Lit("Lime mortar", new(0.64f, 0.62f, 0.56f), 0.85f);
            guideMat = WorkshopArt.Lit("Guide outline", new(0.65f, 0.73f, 0.65f), 0.85f);
            previewMat = WorkshopArt.Lit("Placement guide", new(0.41f, 0.69f, 0.5f), 0.85f);
            // The ghost is reused for both previews: a thin mortar slab and the brick about to be
            // placed.
            ghost = WorkshopArt.Box("Brick preview", Vector3.zero, Vector3.one, previewMat);
            ghost.SetActive(false);
            // Preview objects lose their colliders so the pointer raycasts and the occlusion test
            // never hit them.
            Destroy(ghost.GetComponent<Collider>());
            // mortarPreview serves both as the growing mortar bed and as the source of the slab
            // mesh the ghost borrows.
            mortarPreview = WorkshopArt.Box("Fresh mortar", Vector3.zero, Vector3.one, mortarMat);
            Destroy(mortarPreview.GetComponent<Collider>());
            mortarPreview.SetActive(false);
            var cameraObject = new GameObject("Workshop camera");
            view = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            // Turns on post-processing through the Universal Render Pipeline camera data.
            view.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing = true;
            view.fieldOfView = 48f;
            view.nearClipPlane = 0.03f;
            view.farClipPlane = 120f;
            view.clearFlags = CameraClearFlags.Skybox;
            sound = gameObject.AddComponent<WorkshopSound>();
            // RoofWorkshop gets the same placed set, the camera and sound, a way to show notices
            // and a callback for each installed part. That callback records the part in history as
            // 10000 plus its id and refreshes the guides.
            roof = new RoofWorkshop(
                placed,
                view,
                sound,
                message => Tell(message),
                id =>
                {
                    history.Push(10000 + id);
                    RebuildGuides();
                });
            // Asks the OS for the first font in this list that exists; OnGUI uses it for every
            // label.
            font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Arial" }, 16);
            // Spare bricks are decoration in the corner; the wall is the goal.
            for (int layer = 0; layer < 5; layer++)
                for (int x = 0; x < 4; x++)
                    WorkshopArt.Box("Spare bricks", new Vector3(-2.9f + x * 0.13f, 0.04f + layer * 0.075f, -1.9f),
                        new Vector3(0.115f, 0.065f, 0.24f), clay[(layer + x) % 6]);
            // The outline must be built before RebuildGuides, which toggles the outline lines and
            // reads the lintels array; RebuildGuides in turn needs roof, created above.
            BuildHouseOutline();
            RebuildGuides();
            PositionCamera();
            // Each test coroutine starts one frame later and ends by quitting the application.
            if (Array.IndexOf(commands, "--fast-wall-test") >= 0) StartCoroutine(FastWallTest());
            Debug.Log("SAVE_LOCATION: " + SavePath);
            // Only a real session loads at start, and only when the chosen read file exists.
            if (!testMode && System.IO.File.Exists(ReadPath)) Load();
            if (loadTest) StartCoroutine(LoadTest());
            if (Array.IndexOf(commands, "--smoke-test") >= 0) StartCoroutine(SmokeTest());
            if (Array.IndexOf(commands, "--roof-test") >= 0) StartCoroutine(RoofTest());
        }

        private void PositionCamera()
        {
            // Places the camera distance units behind lookAt along the pitch/yaw direction; at the
            // default pitch 35, yaw 28 and distance 8.5 it looks down on the house from the front
            // right.
            view.transform.position = lookAt + Quaternion.Euler(pitch, yaw, 0) * new Vector3(0, 0, -distance);
            view.transform.LookAt(lookAt);
        }
        /// <summary>
        /// These rectangles match the two boxes drawn in OnGUI, so they must change together with
        /// them.
        /// </summary>
        private bool OverUI()
        {
            // Input measures y from the bottom and GUI rects measure it from the top, so y is
            // flipped.
            var p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var panel = new Rect(16, 16, 330, 356);
            var hint = new Rect(16, Screen.height - 94, Screen.width - 32, 78);
            return panel.Contains(p) || hint.Contains(p);
        }

        private void Update()
        {
            if (view == null) return;
            if (testMode) return; // fixed camera during automated tests
            // Moving while the right or middle button is held turns the view, or pans it when
            // Shift is held.
            if (Input.GetMouseButton(1) || Input.GetMouseButton(2)) // right-drag orbits like any 3D editor
            {
                float mx = Input.GetAxisRaw("Mouse X"), my = Input.GetAxisRaw("Mouse Y");
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    lookAt += (-view.transform.right * mx - view.transform.up * my) * distance * 0.015f;
                else { yaw += mx * 3f; pitch = Mathf.Clamp(pitch - my * 3f, 5f, 80f); }
            }
            // Each scroll unit changes the distance by 0.3, kept between 1.2 and 12; scrolling
            // over the panel does not zoom.
            if (!OverUI()) distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * 0.3f, 1.2f, 12f);
            if (Input.GetKeyDown(KeyCode.Home))
            {
                lookAt = new Vector3(0, 1.05f, 0);
                yaw = 28f; pitch = 35f; distance = 8.5f;
            }
            PositionCamera();
            if (Input.GetKeyDown(KeyCode.G)) { showGuides = !showGuides; RebuildGuides(); }
            if (Input.GetKeyDown(KeyCode.M)) sound.Toggle();
            if (Input.GetKeyDown(KeyCode.Z) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) Undo();
            if (Input.GetKeyDown(KeyCode.F5)) Save();
            if (Input.GetKeyDown(KeyCode.F9)) { Debug.Log("F9_LOAD_REQUEST"); Load(); }
            // Escape drops both an unfinished brick and an unfinished roof part.
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelWork(); roof.Cancel(); RefreshRoof(); }
            if (roofMode)
            {
                ghost.SetActive(false);
                // The roof only takes pointer input when the pointer is off the panel and no
                // camera button is held.
                roof.Tick(!OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2), showGuides, instantBricks);
                if (Input.GetKeyDown(KeyCode.Delete) && !OverUI()) RemoveAtPointer();
                return;
            }

            // target is cleared every frame, so a slot only counts as picked while the pointer
            // stays near it.
            target = -1;
            // Do not choose a new brick while one is wet/pressed; the work stays safe.
            if (wet < 0 && !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2))
            {
                // Starting best at 36 means only slots whose centre projects within 36 pixels of
                // the pointer can be picked; the nearest wins.
                float best = 36f;
                foreach (int code in availableBricks)
                {
                    // A key splits as row = code / 100 and slot = code % 100; 1204 gives row 12,
                    // slot 4.
                    int r = code / 100, s = code % 100;
                    var screen = view.WorldToScreenPoint(Centre(r, s));
                    float distanceToMouse = Vector2.Distance(new Vector2(screen.x, screen.y), Input.mousePosition);
                    // Skip slots hidden behind an already placed brick.
                    var between = Centre(r, s) - view.transform.position;
                    // The ray stops 0.02 short of the slot centre, and only a hit on a placed
                    // brick, which carries BrickMarker, hides the slot.
                    if (Physics.Raycast(view.transform.position, between.normalized, out var occupant, between.magnitude - 0.02f) &&
                        occupant.collider.GetComponent<BrickMarker>() != null) continue;
                    // screen.z above zero keeps out slots behind the camera, whose projection can
                    // still land near the pointer.
                    if (screen.z > 0 && distanceToMouse < best) { best = distanceToMouse; target = s; row = r; }
                }
            }
            UpdateWork();
            // Delete works during brick work as well, on whatever brick the pointer ray hits.
            if (Input.GetKeyDown(KeyCode.Delete) && !OverUI()) RemoveAtPointer();
        }

        /// <summary>
        /// Click and press actions on the working brick are accepted anywhere within 90 pixels of
        /// its projected centre, which is more lenient than the 36-pixel pick.
        /// </summary>
        private bool PointerOnWork(int slot)
        {
            var screen = view.WorldToScreenPoint(Centre(row, slot));
            return screen.z > 0 && Vector2.Distance(screen, Input.mousePosition) < 90f;
        }
        /// <summary>
        /// Finds where the pointer falls along the working brick as a fraction from 0 to 1, or
        /// returns false when it is off the bed.
        /// </summary>
        private bool MortarPosition(out float x)
        {
            x = 0f;
            // The ray is cast onto a horizontal plane at the mortar bed height, 0.034 below the
            // brick centre.
            var plane = new Plane(Vector3.up, Centre(row, wet % 100) - Vector3.up * 0.034f);
            var ray = view.ScreenPointToRay(Input.mousePosition);
            if (!plane.Raycast(ray, out var distance)) return false;
            int s = wet % 100;
            // The hit point is moved into the brick's own frame so x runs along its length even
            // for a turned cell.
            Vector3 local = Quaternion.Inverse(Rotation(row, s)) * (ray.GetPoint(distance) - Centre(row, s));
            // Points more than 0.14 off in depth, or more than 0.08 past either end, are rejected.
            if (Mathf.Abs(local.z) > 0.14f || Mathf.Abs(local.x) > Size(row, s).x / 2 + 0.08f) return false;
            // With a brick 0.24 long, a local x of -0.06 gives -0.25 + 0.5 = 0.25.
            x = Mathf.Clamp01(local.x / Size(row, s).x + 0.5f);
            return true;
        }
        /// <summary>
        /// Handles pointer input for the current phase. Instant mode takes a separate path and
        /// returns early.
        /// </summary>
        private void UpdateWork()
        {
            // Work stops while the pointer is over the panel or orbiting, and when row is past the
            // last row.
            bool pointerOpen = !OverUI() && !Input.GetMouseButton(1) && !Input.GetMouseButton(2) && row < WallPlan.Rows;
            // The preview shows a thin mortar bed first, then the brick to place.
            ghost.SetActive(pointerOpen && phase != Phase.Press && (wet >= 0 || target >= 0));
            // While a brick is being worked, the preview and input follow that slot and not the
            // one under the pointer.
            int s = wet >= 0 ? wet % 100 : target;
            if (ghost.activeSelf)
            {
                // In Place the ghost brick hovers 0.07 above the slot; in Mortar a thin slab lies
                // 0.032 below the centre.
                ghost.transform.position = Centre(row, s) + (phase == Phase.Place ? Vector3.up * 0.07f : -Vector3.up * 0.032f);
                ghost.transform.rotation = Rotation(row, s);
                ghost.transform.localScale = phase == Phase.Place ? Size(row, s) : new Vector3(Size(row, s).x, 0.003f, WallPlan.Depth);
                if (phase == Phase.Place)
                {
                    ghost.GetComponent<MeshFilter>().sharedMesh = BrickMesh(row, s);
                    // The brick mesh already has the brick's size, so the scale set just above is
                    // replaced by one.
                    ghost.transform.localScale = Vector3.one;
                }
                else ghost.GetComponent<MeshFilter>().sharedMesh = mortarPreview.GetComponent<MeshFilter>().sharedMesh;
            }
            if (instantBricks)
            {
                if (ghost.activeSelf)
                {
                    // Instant mode shows the brick exactly where it will land.
                    ghost.transform.position = Centre(row, s);
                    ghost.GetComponent<MeshFilter>().sharedMesh = BrickMesh(row, s);
                    ghost.transform.localScale = Vector3.one;
                }
                if (pointerOpen && s >= 0 && Input.GetMouseButtonDown(0)) InstantBrick(row, s);
                return; // the normal mortar, placement and pressing state machine is untouched
            }
            // Releasing the button or leaving the work area stops spreading, but the mortar laid
            // so far is kept.
            if (!Input.GetMouseButton(0) || !pointerOpen) spreading = false;
            if (!pointerOpen) return;

            if (phase == Phase.Mortar)
            {
                // A new press starts a mortar bed on the targeted slot.
                if (Input.GetMouseButtonDown(0) && s >= 0)
                {
                    // A press with nothing wet starts a new bed on the picked slot. A press while
                    // a bed is wet resumes that same bed, because s then comes from wet, and keeps
                    // its spread range.
                    bool fresh = wet < 0;
                    if (fresh) wet = WallPlan.Key(row, s);
                    if (MortarPosition(out float x0))
                    {
                        if (fresh) { spreadMin = x0; spreadMax = x0; }
                        spreading = true;
                    }
                    else if (fresh) wet = -1;
                }
                if (spreading && MortarPosition(out float x))
                {
                    Spread(x);
                    scrapeClock -= Time.deltaTime;
                    // A scrape sound plays at most every 0.22 seconds while spreading.
                    if (scrapeClock <= 0) { sound.Play(true, false); scrapeClock = 0.22f; }
                }
            }
            else if (phase == Phase.Place && Input.GetMouseButtonDown(0) && PointerOnWork(s)) PlaceLoose();
            else if (phase == Phase.Press && Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) && PointerOnWork(s))
                Press(Time.deltaTime);
        }
        /// <summary>
        /// Widens the covered range by 0.2875 on each side of x. A first press at 0.5 covers 0.2125
        /// to 0.7875, or 57.5 percent. A drag to 0.1 lowers the start to 0, and a drag to 0.8
        /// raises the end to 1, so the cover reaches 1 and the brick moves to Place.
        /// </summary>
        private void Spread(float x)
        {
            spreadMin = Mathf.Min(spreadMin, Mathf.Clamp01(x - 0.2875f)); // one brick's width
            spreadMax = Mathf.Max(spreadMax, Mathf.Clamp01(x + 0.2875f));
            float cover = spreadMax - spreadMin;
            int s = wet % 100;
            var size = Size(row, s);
            mortarPreview.SetActive(true);
            mortarPreview.transform.rotation = Rotation(row, s);
            // The slab is centred on the covered range, moved along the brick's rotated length, so
            // it grows from where the drag began.
            mortarPreview.transform.position = Centre(row, s) + Rotation(row, s) * new Vector3(((spreadMin + spreadMax) / 2 - 0.5f) * size.x, -0.034f, 0);
            // A floor of 0.03 keeps the slab visible from the first touch; its depth is fixed at
            // 0.127.
            mortarPreview.transform.localScale = new Vector3(size.x * Mathf.Max(0.03f, cover), 0.012f, 0.127f);
            // 95 percent cover is enough, so the mouse does not have to reach the brick's very
            // ends.
            if (cover >= 0.95f) { phase = Phase.Place; spreading = false; Tell("砂浆铺好了。松开鼠标，再单击放砖。"); }
        }
        /// <summary>
        /// Creates the loose brick 0.022 above its final seat, using the same material choice that
        /// Spawn uses, so the colour does not change when it commits.
        /// </summary>
        private void PlaceLoose()
        {
            int s = wet % 100;
            pending = WorkshopArt.Box("Unsettled brick", Centre(row, s) + Vector3.up * 0.022f, Vector3.one, clay[WorkshopArt.Variant(WallPlan.Key(row, s), 6)]);
            ShapeBrick(pending, row, s);
            pending.transform.rotation = Rotation(row, s);
            phase = Phase.Press; pressProgress = 0f; sound.Play(false, false);
            Tell("砖已放下，按住左键压实找平。");
        }
        private void Press(float seconds)
        {
            // A full press takes 0.4 seconds of holding: 0.3 gives 0.75, and a further 0.5 goes
            // past 1 and is clamped.
            pressProgress = Mathf.Clamp01(pressProgress + seconds / 0.4f);
            // Pressing settles the loose brick and squeezes its mortar joint.
            pending.transform.position = Centre(row, wet % 100) + Vector3.up * (0.022f * (1f - pressProgress));
            // As progress goes from 0 to 1, the mortar grows 0.008 longer and 0.014 deeper while
            // its height drops from 0.012 to 0.008, showing it being squeezed.
            mortarPreview.transform.localScale = new Vector3(Size(row, wet % 100).x + 0.008f * pressProgress, 0.012f - 0.004f * pressProgress, 0.127f + 0.014f * pressProgress);
            if (pressProgress < 1) return;
            // wet is copied here because CancelWork below clears it.
            int committed = wet;
            placed.Add(committed);
            history.Push(committed);
            // The final brick is spawned separately and the loose one is then destroyed by
            // CancelWork.
            Spawn(row, committed % 100, animate: false);
            CancelWork();
            // The last brick of the wall plays the completion sound.
            sound.Play(false, placed.Count == WallPlan.Total);
            RebuildGuides();
            Tell(placed.Count == WallPlan.Total ? "小屋墙体完成！F5 保存作品。" : "已找平。可继续向上砌，也可换一面墙。");
        }
        /// <summary>
        /// Returns to idle Mortar state with no wet slot, no loose brick and no mortar preview; it
        /// is safe to call when idle.
        /// </summary>
        private void CancelWork()
        {
            if (pending) Destroy(pending);
            pending = null; wet = -1; phase = Phase.Mortar; spreading = false; pressProgress = 0f;
            mortarPreview.SetActive(false);
        }
        /// <summary>
        /// Builds the brick, its bed joint and, for slots after the first, a head joint under one
        /// root. Parts are placed unrotated around the slot centre, and the root, which sits at
        /// that centre, is rotated last so they all turn with it.
        /// </summary>
        private void Spawn(int r, int s, bool animate)
        {
            var root = new GameObject("Brick " + r + ":" + s);
            root.transform.position = Centre(r, s);
            // The brick keeps unit scale because the mesh that ShapeBrick assigns already has the
            // brick's size.
            var brick = WorkshopArt.Box("Clay", Centre(r, s), Size(r, s), clay[WorkshopArt.Variant(WallPlan.Key(r, s), 6)], root.transform);
            brick.transform.localScale = Vector3.one;
            ShapeBrick(brick, r, s);
            // BrickMarker lets raycasts map a collider back to its row and slot.
            var marker = brick.AddComponent<BrickMarker>(); marker.Row = r; marker.Slot = s;
            // The bed joint spans the full cell width, joint included, and lies along the brick's
            // underside.
            var bed = WorkshopArt.Box("Bed joint", Centre(r, s) - Vector3.up * Size(r, s).y / 2, new(WallPlan.CellWidth(r, s), WallPlan.Joint, 0.1104f), mortarMat, root.transform);
            Destroy(bed.GetComponent<Collider>());
            if (r >= WallPlan.BaseRows)
            {
                // Keep the mortar at the actual pitched underside, not floating in the
                // old flat course's triangular gap.
                Vector3 size = bed.transform.localScale;
                bed.transform.localScale = Vector3.one;
                // Even keys (2 * slot key) are bed joints and odd keys are head joints, so the two
                // never share a cache entry.
                bed.GetComponent<MeshFilter>().sharedMesh = JointMesh(2 * WallPlan.Key(r, s), size, bed.transform.position.x, bed.transform.position.y);
            }
            // Slot 0 has no left neighbour, so it gets no head joint.
            if (s > 0)
            {
                // Head joint on the left edge of the brick.
                Vector3 headPos = Centre(r, s) - Vector3.right * (WallPlan.CellWidth(r, s) / 2);
                float headHeight = Size(r, s).y;
                if (r >= WallPlan.BaseRows)
                {
                    float bottom = Centre(r, s).y - headHeight / 2f;
                    // In gable rows the head joint is cut 0.005 below the roof line at its x. With
                    // a bottom of 2.0, a height of 0.065 and the roof at 2.04, the top becomes
                    // 2.035, the height 0.035 and the centre 2.0175; the height is never below
                    // 0.001.
                    float top = Mathf.Min(bottom + headHeight, WallPlan.RoofHeight(headPos.x) - 0.005f);
                    headHeight = Mathf.Max(0.001f, top - bottom);
                    headPos.y = bottom + headHeight / 2f;
                }
                var head = WorkshopArt.Box("Head joint", headPos, new(WallPlan.Joint, headHeight, 0.1104f), mortarMat, root.transform);
                Destroy(head.GetComponent<Collider>());
                if (r >= WallPlan.BaseRows)
                {
                    Vector3 size = head.transform.localScale;
                    head.transform.localScale = Vector3.one;
                    head.GetComponent<MeshFilter>().sharedMesh = JointMesh(2 * WallPlan.Key(r, s) + 1, size, headPos.x, headPos.y);
                }
            }
            // Dictionary.Add throws if the key already has a visual, so a slot must be removed
            // before it is spawned again.
            visuals.Add(WallPlan.Key(r, s), root);
            root.transform.rotation = Rotation(r, s);
            if (animate) StartCoroutine(Settle(root));
        }
        /// <summary>
        /// Caches each gable joint mesh under its joint key, built once from the size and position
        /// given on first use.
        /// </summary>
        private Mesh JointMesh(int key, Vector3 size, float x, float y)
        {
            if (!jointMeshes.TryGetValue(key, out var mesh)) jointMeshes.Add(key, mesh = WorkshopArt.GableBrick(size, x, y));
            return mesh;
        }
        /// <summary>
        /// Drops an object onto its position from 0.06 above along a quadratic curve over 0.16
        /// seconds; halfway, at 0.08 seconds, it is 0.015 above. It stops early if the object is
        /// destroyed.
        /// </summary>
        private IEnumerator Settle(GameObject g)
        {
            var final = g.transform.position; float elapsed = 0;
            while (elapsed < 0.16f && g)
            {
                elapsed += Time.deltaTime;
                g.transform.position = final + Vector3.up * (0.06f * Mathf.Pow(1 - Mathf.Clamp01(elapsed / 0.16f), 2));
                yield return null;
            }
            if (g) g.transform.position = final;
        }

        private void FindRow()
        {
            // Rows are chosen by pointing at an open slot; no fixed next row is kept.
            row = 0;
        }
        /// <summary>
        /// Adds one thin line segment to the outline list, without shadows.
        /// </summary>
        private void OutlineLine(Vector3 a, Vector3 b, Material material)
        {
            var line = new GameObject("House reference").AddComponent<LineRenderer>();
            line.sharedMaterial = material; line.positionCount = 2; line.SetPositions(new[] { a, b });
            line.startWidth = line.endWidth = 0.008f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            outline.Add(line.gameObject);
        }
        private void BuildHouseOutline()
        {
            // Reference lines for the house outline.
            var teal = new Material(Resources.Load<Shader>("Guide"));
            teal.SetColor("_BaseColor", new(0.32f, 0.62f, 0.72f));
            var amber = new Material(teal);
            amber.SetColor("_BaseColor", new(0.95f, 0.64f, 0.2f));
            // The outline is a box from x -2 to 2 and z -1.5 to 1.5, with eaves 2.4 above the wall
            // base.
            float bottom = WallPlan.BaseY, eaves = bottom + 2.4f;
            Vector3[] corners = { new(-2, bottom, -1.5f), new(2, bottom, -1.5f), new(2, bottom, 1.5f), new(-2, bottom, 1.5f) };
            for (int i = 0; i < 4; i++)
            {
                OutlineLine(corners[i], corners[(i + 1) % 4], teal);
                OutlineLine(corners[i] + Vector3.up * (eaves - bottom), corners[(i + 1) % 4] + Vector3.up * (eaves - bottom), teal);
                OutlineLine(corners[i], corners[i] + Vector3.up * (eaves - bottom), teal);
            }
            // Ridge and eave lines are lifted 0.055 above the roof height at their x.
            Vector3 ridgeSouth = new(0, WallPlan.RoofHeight(0) + 0.055f, -1.58f), ridgeNorth = new(0, WallPlan.RoofHeight(0) + 0.055f, 1.58f);
            OutlineLine(ridgeSouth, ridgeNorth, teal);
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 top = new(side * 2.15f, WallPlan.RoofHeight(2.15f) + 0.055f, -1.58f);
                Vector3 top2 = new(top.x, top.y, 1.58f);
                OutlineLine(top, top2, teal);
                OutlineLine(top, ridgeSouth, teal);
                OutlineLine(top2, ridgeNorth, teal);
                // The amber lines trace each gable's sloped edges from the eaves to the ridge
                // height at x 0.
                foreach (float z in new[] { -1.4375f, 1.4375f })
                    OutlineLine(new(side * WallPlan.GableHalfWidth, eaves, z), new(0, WallPlan.RoofHeight(0), z), amber);
            }
            // Outline the two wall openings and prepare a hidden lintel over each.
            for (int wall = 0; wall < 2; wall++)
            {
                // Wall 0 at negative z has its opening starting at the base; wall 1 has its
                // opening starting 12 courses up. Both openings are 1 wide.
                float z = wall == 0 ? -1.502f : 1.502f, sill = bottom + (wall == 0 ? 0f : 12 * WallPlan.Course);
                float top = bottom + WallPlan.BeamRow(wall) * WallPlan.Course;
                Vector3 a = new(-0.5f, sill, z), b = new(0.5f, sill, z), c = new(0.5f, top, z), d = new(-0.5f, top, z);
                OutlineLine(a, b, amber); OutlineLine(b, c, amber); OutlineLine(c, d, amber); OutlineLine(d, a, amber);
                // Each lintel is one course tall and 1.5 wide, so it reaches past both sides of
                // the opening, and sits on the opening's top row.
                lintels[wall] = WorkshopArt.Box("Automatic lintel", new(0, top + 0.0375f, wall == 0 ? -1.4375f : 1.4375f), new(1.5f, WallPlan.Course, WallPlan.Depth), mortarMat);
                lintels[wall].SetActive(false);
            }
        }
        // Automatic pieces are filled in as soon as they are supported;
        // the remaining open slots become player targets.
        private void RebuildGuides()
        {
            // This pass walks rows from the bottom up and sees its own additions, so an automatic
            // piece supported by one filled lower down in the same pass is filled as well.
            for (int r = 0; r < WallPlan.Rows; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                    if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.Automatic(r, s) && WallPlan.CanPlace(placed, roof.Installed, r, s))
                    {
                        placed.Add(WallPlan.Key(r, s)); Spawn(r, s, animate: false);
                    }
            // Runs after the fill, and before the visuals are reconciled, so any key it removes
            // from placed loses its visual in the next step.
            WallPlan.PruneAutomatic(placed);
            // Remove visuals of bricks that are no longer placed.
            foreach (int code in new List<int>(visuals.Keys)) if (!placed.Contains(code)) { Destroy(visuals[code]); visuals.Remove(code); }
            RefreshRoof();
            foreach (var old in guides) Destroy(old);
            guides.Clear(); availableBricks.Clear();
            foreach (var line in outline) line.SetActive(showGuides);
            // A lintel appears or disappears as its wall becomes ready or not.
            for (int wall = 0; wall < 2; wall++) lintels[wall].SetActive(WallPlan.BeamReady(placed, wall));
            for (int r = 0; r < WallPlan.Rows; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                    if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.CanPlace(placed, roof.Installed, r, s) && !WallPlan.Automatic(r, s))
                    {
                        availableBricks.Add(WallPlan.Key(r, s));
                        // Open slots are always recorded so that picking works; only the target
                        // bars depend on the guide setting and the wall mode.
                        if (showGuides && !roofMode)
                        {
                            var c = Centre(r, s); var o = Size(r, s) * 0.5f;
                            var rot = Rotation(r, s);
                            // For each side, one bar runs along the brick's bottom edge and one
                            // across its end, giving four bars per open slot.
                            for (int side = -1; side <= 1; side += 2)
                            {
                                var s1 = WorkshopArt.Box("Target", c + rot * new Vector3(0, -o.y, side * o.z), new(o.x * 2, 0.003f, 0.003f), guideMat);
                                var s2 = WorkshopArt.Box("Target", c + rot * new Vector3(side * o.x, -o.y, 0), new(0.003f, 0.003f, o.z * 2), guideMat);
                                s1.transform.rotation = rot; s2.transform.rotation = rot;
                                Destroy(s1.GetComponent<Collider>()); Destroy(s2.GetComponent<Collider>());
                                guides.Add(s1); guides.Add(s2);
                            }
                        }
                    }
        }
        /// <summary>
        /// Removes a brick only after every check passes. The checks run in this order: automatic
        /// pieces are refused; then support for every installed roof part is tested on a copy of
        /// the wall with this brick gone and automatic pieces pruned; then the roof's own rule;
        /// then bricks above.
        /// </summary>
        private void Remove(int r, int s)
        {
            int code = WallPlan.Key(r, s);
            if (WallPlan.Automatic(r, s))
            {
                Tell("小碎砖随下方支承自动补齐和移除。");
                return;
            }
            // Working on a copy shows whether removing this brick, and the automatic pieces that
            // would go with it, would leave any roof part unsupported.
            var remainingWall = new HashSet<int>(placed);
            remainingWall.Remove(code);
            WallPlan.PruneAutomatic(remainingWall);
            foreach (int part in roof.Installed) if (!RoofPlan.Supported(part, remainingWall, roof.Installed))
            {
                Tell("这块砖或其上方的自动补砖承托着檩条，请先拆除檩条。");
                return;
            }
            if (!roof.AllowsBrickRemoval(code))
            {
                Tell("这块山墙砖承托着檩条，请先拆除檩条。");
                return;
            }
            if (!WallPlan.CanRemove(placed, r, s)) { Tell("上面还有砖块，请先从上往下拆除。"); return; }
            // Only the history entry is left; Undo skips entries whose brick is no longer placed.
            placed.Remove(code); Destroy(visuals[code]); visuals.Remove(code);
            // RebuildGuides then lets automatic pieces above this one be pruned and refreshes the
            // targets.
            CancelWork(); FindRow(); RebuildGuides(); Tell("已移除砖块。");
        }
        private void RemoveAtPointer()
        {
            // Only hits within 30 units count; roof parts are checked before bricks.
            if (!Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out var hit, 30)) return;
            var roofMarker = hit.collider.GetComponent<RoofMarker>();
            if (roofMarker) { roof.Remove(roofMarker.Id); RebuildGuides(); return; }
            var marker = hit.collider.GetComponent<BrickMarker>();
            if (marker) Remove(marker.Row, marker.Slot);
        }

        /// <summary>
        /// Undoes the newest action in order of priority: an unfinished roof part, then an
        /// unfinished brick, then the top history entry.
        /// </summary>
        private void Undo()
        {
            if (roof.Working) { roof.Cancel(); RefreshRoof(); Tell("已取消当前木构件。"); return; }
            if (wet >= 0) { CancelWork(); Tell("已取消当前砖的施工。"); return; }
            // Entries that no longer match anything, such as a brick already removed with Delete
            // or a roof part already taken down, are popped and the loop moves to the next entry.
            while (history.Count > 0)
            {
                int code = history.Peek();
                if (code >= 10000 && roof.Installed.Contains(code - 10000))
                {
                    // If the roof refuses to remove the part, the entry stays on the stack and the
                    // same Undo is tried again next time.
                    if (roof.Remove(code - 10000)) history.Pop();
                    RebuildGuides();
                    return;
                }
                else if (placed.Contains(code))
                {
                    Remove(code / 100, code % 100);
                    // Remove can refuse, for example when bricks lie above; the entry is popped
                    // only when the brick is really gone.
                    if (!placed.Contains(code)) history.Pop();
                    return;
                }
                else history.Pop();
            }
            Tell("没有可撤销的放置。");
        }
        private void SetInstantBricks(bool enabled)
        {
            // Any brick in progress is dropped so the mode switch never leaves a half-spread bed
            // behind.
            CancelWork(); ghost.SetActive(false); instantBricks = enabled;
            Tell(enabled ? "瞬间砌砖已开启：点击可砌砖位即完成，屋顶构件也可单击完成。" : "已关闭瞬间砌砖，恢复铺浆、放砖、压实流程。");
        }
        // Instant bricks are normal history entries, so undo removes them like any other brick.
        private bool InstantBrick(int r, int slot)
        {
            if (!instantBricks || !WallPlan.Valid(r, slot) || placed.Contains(WallPlan.Key(r, slot)) ||
                !WallPlan.CanPlace(placed, roof.Installed, r, slot) || WallPlan.Automatic(r, slot)) return false;
            int code = WallPlan.Key(r, slot);
            placed.Add(code); history.Push(code); Spawn(r, slot, false); CancelWork();
            ghost.SetActive(false);
            sound.Play(false, placed.Count == WallPlan.Total); RebuildGuides();
            return true;
        }
        /// <summary>
        /// Places every supported slot in row order, stopping as soon as any of parts 0 to 4 can be
        /// installed, so timber is always fitted by hand. Automatic pieces are placed too but stay
        /// out of history.
        /// </summary>
        private void QuickBuildWalls()
        {
            CancelWork(); roof.Cancel(); ghost.SetActive(false);
            int before = placed.Count;
            // ReadyPurlin is checked before every slot, so building stops at the first brick that
            // makes a part installable.
            for (int r = 0; r < WallPlan.Rows && !ReadyPurlin(); r++)
                for (int s = 0; s < WallPlan.Slots(r) && !ReadyPurlin(); s++)
                {
                    int code = WallPlan.Key(r, s);
                    if (placed.Contains(code) || !WallPlan.CanPlace(placed, roof.Installed, r, s)) continue;
                    placed.Add(code); Spawn(r, s, false);
                    if (!WallPlan.Automatic(r, s)) history.Push(code); // Auto shoulders remain derived.
                }
            RebuildGuides();
            // Roof mode is set directly, without SetRoofMode, because work was already cancelled
            // above; the second rebuild hides the brick targets.
            if (ReadyPurlin()) { roofMode = true; RebuildGuides(); Tell("快速砌墙已暂停：请亲手安装亮色檩条。之后可手动砌墙，或再次点击一键砌墙。"); return; }
            Tell(placed.Count == WallPlan.Total
                ? "墙体已完成，屋顶木构件请亲手安装。"
                : $"已快速砌好 {placed.Count - before} 块砖；其余位置需要先完成支承。");
        }
        /// <summary>
        /// Checks instant mode's refusals and its undo, then alternates quick building with
        /// installing each ready part by hand. It expects at least three stops, all five parts
        /// installed, and a full wall that passes validation.
        /// </summary>
        private IEnumerator FastWallTest()
        {
            yield return null;
            // Instant mode starts off, so this call must fail.
            if (InstantBrick(0, 0)) throw new Exception("Instant mode active by default");
            SetInstantBricks(true);
            if (InstantBrick(1, 0)) throw new Exception("Instant unsupported brick accepted");
            // The first call must lay the brick and the second must refuse the duplicate.
            if (!InstantBrick(0, 0) || InstantBrick(0, 0) || placed.Count != 1) throw new Exception("Instant placement failed");
            Undo(); if (placed.Count != 0) throw new Exception("Instant undo failed");
            SetInstantBricks(false);
            if (InstantBrick(0, 0) || phase != Phase.Mortar || wet >= 0) throw new Exception("Normal workflow not restored");
            Debug.Log("INSTANT_BRICK_TEST_OK: toggle, support, duplicate, undo, normal workflow");
            int stages = 0;
            while (placed.Count < WallPlan.Total)
            {
                // Quick masonry must never install timber.
                var before = new HashSet<int>(roof.Installed); int n = placed.Count; QuickBuildWalls();
                if (!before.SetEquals(roof.Installed)) throw new Exception("Quick build installed timber");
                if (ReadyPurlin())
                {
                    SetInstantBricks(true);
                    for (int r = WallPlan.BaseRows; r < WallPlan.Rows; r++) for (int s = 0; s < WallPlan.Slots(r); s++)
                            if (!WallPlan.CanPlace(placed, roof.Installed, r, s) && InstantBrick(r, s)) throw new Exception("Instant mode bypassed purlin gate");
                    SetInstantBricks(false);
                    // At a stop, quick building must add nothing until the part is installed.
                    int currentWall = placed.Count; QuickBuildWalls(); if (placed.Count != currentWall) throw new Exception("Quick build bypassed timber stop");
                    for (int part = 0; part < 5; part++)
                        // Install each ready purlin by hand, as a player would at a masonry stop.
                        if (!roof.Installed.Contains(part) && RoofPlan.Supported(part, placed, roof.Installed))
                        {
                            if (!roof.Begin(part)) throw new Exception("Manual purlin refused");
                            // Advancing by 1 completes the part that Begin started.
                            roof.Advance(1f); // test completes a manual operation it started
                        }
                }
                else if (placed.Count < WallPlan.Total && placed.Count == n) throw new Exception("Quick build stuck");
                if (++stages > 10) throw new Exception("Quick build cycle");
                yield return null;
            }
            if (stages < 3 || roof.Installed.Count != 5) throw new Exception("Skipped roof stages");
            var save = new WallSave(); foreach (int code in placed) save.bricks.Add(new(code / 100, code % 100));
            if (WallPlan.Validate(save).Count != WallPlan.Total) throw new Exception("Invalid quick masonry");
            QuickBuildWalls(); if (roof.Installed.Count != 5) throw new Exception("Quick build placed rafters");
            Debug.Log($"FAST_WALL_TEST_OK: stops={stages}, bricks={placed.Count}, manual purlins=5, rafters=0");
            Application.Quit(0);
        }
        /// <summary>
        /// True when any of parts 0 to 4 is not installed yet but already supported.
        /// </summary>
        private bool ReadyPurlin()
        {
            for (int part = 0; part < 5; part++)
                if (!roof.Installed.Contains(part) && RoofPlan.Supported(part, placed, roof.Installed)) return true;
            return false;
        }
        /// <summary>
        /// Safe before the roof exists, because RebuildGuides can run before roof is set.
        /// </summary>
        private void RefreshRoof() { if (roof != null) roof.Refresh(roofMode, showGuides); }
        private void SetRoofMode(bool enabled)
        {
            if (roofMode == enabled) return;
            CancelWork(); roof.Cancel(); ghost.SetActive(false);
            roofMode = enabled; RebuildGuides();
            Tell(enabled ? "砌到预留槽后安装亮色檩条，再继续补砌山墙。"
                         : "已切换到砌墙，可继续向上砌三角形山墙。");
        }
        /// <summary>
        /// The notice stays on screen for 6 seconds of unscaled time; Load extends this to 20, or
        /// to 60 on failure.
        /// </summary>
        private void Tell(string message) { notice = message; noticeUntil = Time.unscaledTime + 6f; }
        private void Save()
        {
            try
            {
                var save = new WallSave();
                // Keys are sorted so the same wall always writes the same file.
                var codes = new List<int>(placed); codes.Sort();
                foreach (int code in codes) save.bricks.Add(new(code / 100, code % 100));
                save.roof.AddRange(roof.Installed); save.roof.Sort();
                System.IO.Directory.CreateDirectory(Application.persistentDataPath);
                // The file is written to a .tmp first and then swapped in. File.Replace keeps the
                // previous save as .bak, and a first save simply renames the .tmp.
                System.IO.File.WriteAllText(SavePath + ".tmp", JsonUtility.ToJson(save, true));
                if (System.IO.File.Exists(SavePath)) System.IO.File.Replace(SavePath + ".tmp", SavePath, SavePath + ".bak");
                else System.IO.File.Move(SavePath + ".tmp", SavePath);
                Tell("墙体和屋顶已保存。下次按 F9 继续。");
            }
            catch (Exception exception) { Tell("保存失败：" + exception.Message); }
        }
        /// <summary>
        /// Rebuilds the scene from the file at ReadPath. Parsing and validation come first, so a
        /// bad file fails before the current wall is cleared.
        /// </summary>
        private void Load()
        {
            string path = ReadPath;
            Debug.Log("LOAD_BEGIN: " + path);
            try
            {
                var save = JsonUtility.FromJson<WallSave>(System.IO.File.ReadAllText(path));
                // Only keys that pass validation are placed; the roof is read against these keys.
                var validCodes = WallPlan.Validate(save);
                bool houseMigration = WallPlan.Legacy(save);
                var validRoof = RoofPlan.ReadSave(save, validCodes);

                // A legacy house file is backed up before it is rewritten in the current format.
                if (houseMigration && !testMode)
                    System.IO.File.Copy(path, System.IO.Path.Combine(Application.persistentDataPath,
                        "house-v2-before-gable-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".json"));
                foreach (var oldVisual in visuals.Values) Destroy(oldVisual);
                visuals.Clear(); placed.Clear(); history.Clear();
                var orderedCodes = new List<int>(validCodes); orderedCodes.Sort();
                // Sorted keys spawn bottom-up. Automatic pieces are placed but kept out of
                // history, as they are when building live.
                foreach (int code in orderedCodes)
                { placed.Add(code); Spawn(code / 100, code % 100, animate: false); if (!WallPlan.Automatic(code / 100, code % 100)) history.Push(code); }
                roof.Restore(validRoof);
                var orderedRoof = new List<int>(validRoof); orderedRoof.Sort();
                // Roof parts are pushed after the bricks, so Undo takes the roof down before
                // touching any brick.
                foreach (int part in orderedRoof) history.Push(10000 + part);
                // Any brick in progress is dropped, and RebuildGuides fills automatic pieces and
                // refreshes targets against the loaded wall.
                CancelWork(); FindRow(); RebuildGuides();
                Tell($"已恢复 {placed.Count} 块砖、{roof.Installed.Count} 件木构件。");
                if (houseMigration)
                {
                    // Rewrite the compatible house file immediately, but never let an
                    // automatic capture/check replace a person's working save.
                    if (!testMode) Save();
                    Tell($"保留了 {placed.Count} 块墙砖。旧屋架已移除，请向上补砌两端山墙。");
                    Debug.Log("GABLE_MIGRATION_OK: " + placed.Count);
                }
                // A loaded summary, or the migration message, stays up for 20 seconds.
                noticeUntil = Time.unscaledTime + 20f;
                Debug.Log($"LOAD_OK: bricks={placed.Count}, roof={roof.Installed.Count}, visuals={visuals.Count}");
            }
            catch (Exception exception) { Debug.LogException(exception); Tell("读取失败：" + exception.Message); noticeUntil = Time.unscaledTime + 60; }
        }

        private void OnGUI()
        {
            if (view == null) return;
            GUI.skin.font = font; GUI.skin.label.fontSize = 14; GUI.skin.button.fontSize = 14;
            // These two boxes are the rectangles OverUI tests; keep them in step.
            GUI.Box(new Rect(16, 16, 330, 356), "");
            GUILayout.BeginArea(new Rect(30, 28, 302, 330));
            GUILayout.Label("砖与光  /  建造小屋", new GUIStyle(GUI.skin.label) { fontSize = 23, fontStyle = FontStyle.Bold });
            GUILayout.Label("单层小屋 · 山墙承檩 · 自由砌筑");
            GUILayout.BeginHorizontal();
            // A bullet marks the active mode; pressing it again does nothing, because SetRoofMode
            // returns when the mode is unchanged.
            if (GUILayout.Button(roofMode ? "砌墙" : "● 砌墙")) SetRoofMode(false);
            if (GUILayout.Button(roofMode ? "● 屋顶" : "屋顶")) SetRoofMode(true);
            GUILayout.EndHorizontal(); GUILayout.Space(10);
            GUILayout.Label($"已完成 {placed.Count} / {WallPlan.Total} 块 · 自由选择墙面");
            GUILayout.Label(roof.StageProgress);
            if (roofMode) { GUILayout.Label(roof.Status); GUILayout.Label("亮绿：可安装 · 灰色：缺少支承"); }
            else
            {
                GUILayout.Label(phase == Phase.Mortar ? "● 铺砂浆  →  放砖  →  找平"
                    : phase == Phase.Place ? "铺砂浆  →  ● 放砖  →  找平"
                    : "铺砂浆  →  放砖  →  ● 找平");
                // The second line shows press progress, then mortar cover while a bed is wet, then
                // whether a roof part is ready, and otherwise a general note.
                GUILayout.Label(phase == Phase.Press ? $"压实进度 {pressProgress:P0}"
                    : phase == Phase.Mortar && wet >= 0 ? $"砂浆覆盖 {spreadMax - spreadMin:P0}"
                    : ReadyPurlin() ? "檩条承托已就绪 · 点击木屋顶安装"
                    : "自动衔接 · 小碎砖自动补齐");
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("撤销")) Undo();
            if (GUILayout.Button("保存 F5")) Save();
            if (GUILayout.Button("恢复存档 F9")) Load();
            GUILayout.EndHorizontal();
            if (GUILayout.Button(sound.Muted ? "声音：关闭 [M]" : "声音：开启 [M]")) sound.Toggle();
            GUILayout.EndArea();
            GUI.Box(new Rect(16, Screen.height - 94, Screen.width - 32, 78), "");
            // A recent notice takes priority over the mode hint for as long as it lasts.
            GUI.Label(new Rect(30, Screen.height - 86, Screen.width - 60, 28),
                Time.unscaledTime < noticeUntil ? notice : roofMode
                    ? roof.Hint
                    : placed.Count == WallPlan.Total ? "墙体已完成。点击木屋顶，开始搭建骨架。" : StepHint);
            GUI.Label(new Rect(30, Screen.height - 55, Screen.width - 60, 30),
                "右键拖动：旋转   Shift+右键：平移   滚轮：缩放   Del：拆砖   G：引导   Home：复位");
        }

        /// <summary>
        /// Renders one frame from the game camera into a 1280 by 800 texture, reads it back and
        /// writes a PNG to path. The camera target and the active render texture are restored, and
        /// both textures freed, afterwards.
        /// </summary>
        private void CaptureTestView(string path)
        {
            var texture = new RenderTexture(1280, 800, 24);
            var previous = RenderTexture.active;
            view.targetTexture = texture; view.Render();
            RenderTexture.active = texture;
            var image = new Texture2D(1280, 800, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1280, 800), 0, 0);
            image.Apply();
            System.IO.File.WriteAllBytes(path, image.EncodeToPNG());
            view.targetTexture = null; RenderTexture.active = previous; texture.Release();
            Destroy(texture); Destroy(image);
        }
        /// <summary>
        /// Loads the file the game would read, checks that no saved brick was lost and that each
        /// visual is active, then saves a screenshot and quits.
        /// </summary>
        private IEnumerator LoadTest()
        {
            yield return null;
            var savedCopy = JsonUtility.FromJson<WallSave>(System.IO.File.ReadAllText(ReadPath));
            Load();
            // Loaded automatic pieces may add bricks, so the count may be higher than the file's
            // but never lower.
            if (placed.Count < savedCopy.bricks.Count || visuals.Count != placed.Count) throw new Exception("Saved wall visuals did not restore");
            foreach (var visual in visuals.Values)
                if (!visual || !visual.activeInHierarchy) throw new Exception("Inactive restored brick");
            yield return new WaitForSeconds(1f); // let camera and framerate settle before saving proof
            CaptureTestView(System.IO.Path.Combine(Application.persistentDataPath, "load-test.png"));
            yield return new WaitForSeconds(1f);
            // With --tree-view an extra wider shot is taken from a second camera position.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--tree-view") >= 0)
            {
                yaw = 14f; pitch = 24f; distance = 15f;
                lookAt = new Vector3(-1.4f, 2.0f, 1.0f);
                PositionCamera();
                yield return new WaitForSeconds(0.5f);
                CaptureTestView(System.IO.Path.Combine(Application.persistentDataPath, "real-tree-test.png"));
                yield return new WaitForSeconds(0.5f);
            }
            Debug.Log("BRICKWORK_LOAD_TEST_OK: " + placed.Count);
            Application.Quit(0);
        }
        // Exercises wall and roof building in alternation, plus cancel, undo and a save roundtrip.
        private IEnumerator RoofTest()
        {
            yield return null;
            // Before any wall exists, part 0 must be refused.
            if (roof.Begin(0)) throw new Exception("Roof accepted without wall bearings");
            if (System.IO.File.Exists(ReadPath))
            {
                var legacy = System.IO.File.ReadAllText(ReadPath);
                var oldSave = JsonUtility.FromJson<WallSave>(legacy);
                // Only checks that an existing save still reads without throwing; its result is
                // not used.
                RoofPlan.ReadSave(oldSave, WallPlan.Validate(oldSave));
                Debug.Log("EXISTING_HOUSE_SAVE_COMPATIBLE");
            }
            // Lay the lower courses directly; the gable courses are built by hand below.
            for (int r = 0; r < WallPlan.BaseRows; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++) { placed.Add(WallPlan.Key(r, s)); Spawn(r, s, false); }
            RebuildGuides();

            int rounds = 0, manual = 0; bool cancelChecked = false;
            // Alternate gable courses and supported roof parts until both are complete.
            // Automatic pieces are not counted as manual actions.
            while (placed.Count < WallPlan.Total || roof.Installed.Count < RoofPlan.Parts.Count)
            {
                int before = placed.Count + roof.Installed.Count;
                for (int r = WallPlan.BaseRows; r < WallPlan.Rows; r++) for (int s = 0; s < WallPlan.Slots(r); s++)
                    if (!placed.Contains(WallPlan.Key(r, s)) && WallPlan.CanPlace(placed, roof.Installed, r, s))
                    {
                        if (WallPlan.Automatic(r, s)) throw new Exception("Small fragment requires player");
                        // Each gable brick goes through the real mortar, place and press steps.
                        // Spread(0) then Spread(1) gives full cover, and Press(0.8) goes past the
                        // 0.4 needed, so it commits.
                        row = r; target = s; wet = WallPlan.Key(r, s); spreadMin = spreadMax = 0f;
                        Spread(0f); Spread(1f); PlaceLoose(); Press(0.8f); manual++;
                        yield return null;
                    }
                // Rafter beams need both wall ends and their purlin. Check one real
                // cancellation and a post-change denial before installing the roof.
                foreach (var part in RoofPlan.Parts)
                {
                    if (roof.Installed.Contains(part.id) || !RoofPlan.Supported(part.id, placed, roof.Installed)) continue;
                    if (!cancelChecked)
                    {
                        // Part 5 must be refused while its supports are missing.
                        if (roof.Begin(5)) throw new Exception("Rafter accepted without purlins");
                        // An Undo during roof work must cancel it and install nothing.
                        roof.Begin(part.id); roof.Advance(0.3f); Undo();
                        if (roof.Working || roof.Installed.Count != 0) throw new Exception("Cancel failed");
                        // Removing one bearing brick in the middle of the work must make the
                        // finishing Advance fail; the brick is then put back.
                        roof.Begin(part.id); int support = part.wallSupports[0]; placed.Remove(support); roof.Advance(1f);
                        if (roof.Working || roof.Installed.Count != 0) throw new Exception("Changed support accepted");
                        placed.Add(support); cancelChecked = true;
                    }
                    if (!roof.Begin(part.id)) throw new Exception("Supported roof refused");
                    roof.Advance(1f);
                    yield return null;
                }
                // Each round must add bricks or roof parts, for at most 20 rounds; otherwise the
                // test fails.
                if (before != placed.Count + roof.Installed.Count && ++rounds <= 20) continue;
                throw new Exception("Alternating construction deadlock");
            }
            // At least two rounds must alternate, and fewer than 220 manual bricks shows that
            // automatic pieces did their share.
            if (rounds < 2 || manual >= 220) throw new Exception("Alternation or automatic pieces not exercised");
            Debug.Log("EMBEDDED_WORKFLOW_OK: rounds=" + rounds + ", manual gable bricks=" + manual);
            SetRoofMode(true);
            if (roof.Installed.Count != RoofPlan.Parts.Count) throw new Exception("Roof incomplete");
            // Part 0 carries other parts, so it must not come off; nor may a brick that bears it.
            if (roof.Remove(0)) throw new Exception("Loaded frame dismantled");
            if (roof.AllowsBrickRemoval(RoofPlan.Parts[0].wallSupports[0])) throw new Exception("Wall bearing removed");
            // The last part is removed, reinstalled and undone, which must leave one part short
            // before it is installed again.
            roof.Remove(RoofPlan.Parts.Count - 1); roof.Begin(RoofPlan.Parts.Count - 1); roof.Advance(1f); Undo();
            if (roof.Installed.Count != RoofPlan.Parts.Count - 1) throw new Exception("Roof undo failed");
            roof.Begin(RoofPlan.Parts.Count - 1); roof.Advance(1f);
            var save = new WallSave();
            foreach (int code in placed) save.bricks.Add(new(code / 100, code % 100));
            save.roof.AddRange(roof.Installed);
            var loaded = JsonUtility.FromJson<WallSave>(JsonUtility.ToJson(save));
            var codes = WallPlan.Validate(loaded);
            if (RoofPlan.Validate(loaded.roof, codes).Count != RoofPlan.Parts.Count) throw new Exception("Roof roundtrip failed");
            roof.Restore(RoofPlan.Validate(loaded.roof, codes)); RefreshRoof();
            // A save without roof data must read as no parts.
            if (RoofPlan.Validate(null, codes).Count != 0) throw new Exception("Old save compatibility failed");
            tellTestDone();
            yield return new WaitForSeconds(1f);
            CaptureTestView(System.IO.Path.Combine(Application.persistentDataPath, "roof-test.png"));
            yield return new WaitForSeconds(1f);
            Debug.Log("BRICKWORK_ROOF_TEST_OK: " + RoofPlan.Parts.Count + " members, support gating, cancel, undo, save roundtrip");
            Application.Quit(0);
        }
        /// <summary>
        /// Shows the finished-roof notice that appears in the roof test screenshot.
        /// </summary>
        private void tellTestDone()
        {
            Tell("屋面完成：挂瓦条、两坡瓦片和屋脊瓦。");
        }
        /// <summary>
        /// Builds the first four courses through the manual steps, checking each phase change.
        /// Removing a brick that carries others must be refused, Undo must take off the last brick,
        /// and the JSON round trip must keep the rest.
        /// </summary>
        private IEnumerator SmokeTest()
        {
            yield return null;
            for (int r = 0; r < 4; r++)
                for (int s = 0; s < WallPlan.Slots(r); s++)
                {
                    row = r; target = s; wet = WallPlan.Key(r, s); spreadMin = spreadMax = 0f;
                    // Starting from 0, one spread at 0 covers only 0 to 0.2875, so it must stay in
                    // Mortar.
                    Spread(0.0f); if (phase != Phase.Mortar) throw new Exception("Incomplete mortar accepted");
                    Spread(1.0f); if (phase != Phase.Place) throw new Exception("Mortar transition failed");
                    PlaceLoose(); int countAfterPlacement = placed.Count;
                    // 0.3 seconds brings progress to 0.75, so the brick must not commit yet.
                    Press(0.3f);
                    if (placed.Count != countAfterPlacement || phase != Phase.Press) throw new Exception("Unpressed brick committed");
                    Press(0.5f); if (phase != Phase.Mortar) throw new Exception("Auto cycle failed");
                }
            FindRow(); RebuildGuides();
            int expected = 0;
            for (int r = 0; r < 4; r++) expected += WallPlan.Slots(r);
            if (placed.Count != expected) throw new Exception("Smoke placement failed");
            int before = placed.Count;
            // Brick 0,0 has bricks above it, so CanRemove refuses and the count must not change.
            Remove(0, 0);
            if (placed.Count != before) throw new Exception("Support check failed");
            // The top history entry is the last brick pressed, which has nothing above it, so Undo
            // removes exactly one brick.
            Undo();
            if (placed.Count != expected - 1) throw new Exception("Undo failed");
            var save = new WallSave();
            foreach (int code in placed) save.bricks.Add(new(code / 100, code % 100));
            var loaded = JsonUtility.FromJson<WallSave>(JsonUtility.ToJson(save));
            if (WallPlan.Validate(loaded).Count != expected - 1) throw new Exception("Roundtrip failed");
            yield return new WaitForSeconds(0.5f);
            CaptureTestView(System.IO.Path.Combine(Application.persistentDataPath, "smoke.png"));
            yield return new WaitForSeconds(1f);
            // The pass file sits next to the screenshot for outside checks.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Application.persistentDataPath, "smoke-result.txt"),
                "PASS: four house courses, automatic workflow, support refusal, undo, house JSON roundtrip");
            Debug.Log("BRICKWORK_SMOKE_OK");
            Application.Quit(0);
        }
    }
}
