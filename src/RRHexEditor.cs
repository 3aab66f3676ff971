/*
 * Runs an in-game hex-grid road editor. The player drops straight and curved tiles onto a grass
 * table, moves them, and turns the result into a closed racing loop. Each tile is an axial cell
 * with an entry side and an exit side: Piece derives the exit from the kind, and Path turns the
 * two sides into a 25-point centre line that drives drawing, overlap tests and track compilation.
 * The code treats the first five pieces as the start/pit block. Tick feeds HandlePointer each
 * frame; committed edits go through Remember for undo and end in Rebuild, which redraws everything
 * under a fresh root. Validate and CompileTrack check a draft and convert it to a TrackDef.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// Editor component that draws into a child root it owns, and borrows the shared world builder
    /// by pointing game.world.root at that root around each drawing call.
    /// </summary>
    public class RRHexEditor:MonoBehaviour
    {
        /// <summary>
        /// pending is the selected road kind (99 = none), entry is the side the next piece enters
        /// from (an index into dirs), and moving is the picked piece's index (-1 = none, below 5 =
        /// start block). undo and redo hold whole drafts as JSON strings, so each step restores an
        /// independent copy. original is a deep copy taken when a pick begins, so a start-block
        /// ghost can be offset from the old cells. ghostKey records the inputs the current ghost
        /// was built from.
        /// </summary>
        public RRGame game;Dictionary<int,Texture2D> thumbnails=new Dictionary<int,Texture2D>();public HexDraft draft=new HexDraft();public int pending=99;public int entry=3;public int moving=-1;public string status="Drag a road tile onto the table, or pick a placed hex to move it.";public Transform root;public Camera camera;public Vector3 focus;public float zoom=51f;public float pitch=65f;public float yaw;public string importPath="";Vector2Int hover;bool valid;bool dragged;bool rotated;bool palettePressed;bool fieldPressed;Transform ghost;string ghostKey="";List<HexPiece> original;Stack<string> undo=new Stack<string>();Stack<string> redo=new Stack<string>();
        /// <summary>
        /// Hex circumradius: outline corners sit 6 from the centre, and each edge midpoint sits at
        /// the apothem of about 5.20.
        /// </summary>
        public const float TileRadius=6f;
        /// <summary>
        /// Half-length of the starter pit lane: 2.25 column spacings, about 10.39 × 2.25 ≈ 23.38.
        /// It is used for drawing and for the pit offsets in CompileTrack.
        /// </summary>
        public static float StartPitSpan=>Mathf.Sqrt(3)*TileRadius*2.25f;
        /// <summary>
        /// Axial-to-world layout for pointy-top hexes: columns sqrt(3)·6 ≈ 10.39 apart, rows 9 =
        /// 1.5·TileRadius apart, each row shifted half a column. Example: (1,0) → (10.39,0,0) and
        /// (0,1) → (5.20,0,9). dirs lists the six neighbour offsets in order, so sides i and
        /// (i+3)%6 are opposite; index 0 is +q and index 3 is −q.
        /// </summary>
        public static Vector3 Center(int q,int r){return new Vector3(Mathf.Sqrt(3)*TileRadius*(q+r*.5f),0,9*r);}static readonly Vector2Int[] dirs={new Vector2Int(1,0),new Vector2Int(0,1),new Vector2Int(-1,1),new Vector2Int(-1,0),new Vector2Int(0,-1),new Vector2Int(1,-1)};
        /// <summary>
        /// The exit is the entry turned by a fixed step per kind: 3 for a straight (opposite side),
        /// 2 or 4 for sweeps, 1 or 5 for tight bends; any other kind takes the step of 5. Example:
        /// kind 0 entering at 3 exits at 0, and kind -1 entering at 3 exits at (3+4)%6 = 1.
        /// </summary>
        public static HexPiece Piece(int q,int r,int kind,int entry=3){int delta=kind==0?3:kind==1?2:kind==2?1:kind==-1?4:5;return new HexPiece{q=q,r=r,kind=kind,entry=entry,exit=(entry+delta)%6};}
        /// <summary>
        /// Goes from entry-edge midpoint b to exit-edge midpoint c in 25 points. Straights
        /// interpolate linearly. Bends follow a circular arc whose turn is the signed angle between
        /// the inward and outward directions, with radius = chord / (2·sin(angle/2)). A sweep turns
        /// 60° over a chord of 9, giving radius 9; a tight bend turns 120° over a chord of about
        /// 5.20, giving radius 3. The ends are snapped to b and c, so neighbouring pieces share
        /// exact join points.
        /// </summary>
        public static List<Vector3> Path(HexPiece p){Vector3 a=Center(p.q,p.r),b=(a+Center(p.q+dirs[p.entry].x,p.r+dirs[p.entry].y))/2,c=(a+Center(p.q+dirs[p.exit].x,p.r+dirs[p.exit].y))/2;var pts=new List<Vector3>();if(p.kind==0){for(int i=0;i<=24;i++)pts.Add(Vector3.Lerp(b,c,i/24f));return pts;}Vector3 before=(a-b).normalized,after=(c-a).normalized;float angle=Vector3.SignedAngle(before,after,Vector3.up),radius=Vector3.Distance(b,c)/(2*Mathf.Sin(Mathf.Abs(angle)*Mathf.Deg2Rad/2));Vector3 circle=b+Vector3.Cross(Vector3.up,before)*radius*Mathf.Sign(angle);for(int i=0;i<=24;i++)pts.Add(circle+Quaternion.AngleAxis(angle*i/24,Vector3.up)*(b-circle));pts[0]=b;pts[24]=c;return pts;}
        /// <summary>
        /// Draws the start furniture around the origin cell. This covers a pit lane spanning
        /// ±StartPitSpan along x, offset 6 towards −z, with its yellow boundary lines, pit
        /// buildings and a timing gantry. It also draws a 2×14 alternating finish line and eight
        /// staggered grid boxes. game.world.root is restored at the end, so later world building is
        /// unaffected.
        /// </summary>
        void DrawStartArea(Vector2Int origin){Transform previous=game.world.root;game.world.root=root;Vector3 finish=Center(origin.x,origin.y),from=finish-Vector3.right*StartPitSpan,to=finish+Vector3.right*StartPitSpan,side=Vector3.back;var lane=RRPitRoute.Build(from,to,Vector3.right,Vector3.right,side*6);game.world.Strip("Starter pit lane",lane,new[]{new Vector2(-1.42f,.063f),new Vector2(1.42f,.063f)},new[]{game.world.Surface("Asphalt")});foreach(float edge in new[]{-1f,1f})game.world.Strip("Starter pit boundary paint",lane,new[]{new Vector2(edge*1.31f,.067f),new Vector2(edge*1.35f,.067f)}.OrderBy(v=>v.x).ToArray(),new[]{game.world.Surface("PaintYellow")});game.world.BuildPitFacilities(new List<Vector3>{from,from+side*6,to+side*6,to},side,90,true);game.world.EnvironmentProp("TimingGantry",finish,-90,.5f);for(int j=0;j<2;j++)for(int k=0;k<14;k++)game.world.Box("Starter chequered line",finish+new Vector3(j*.22f,.085f,(k-6.5f)*.3f),new Vector3(.22f,.006f,.3f),game.world.Surface((k+j)%2==0?"PaintWhite":"Graphite"),root);for(int l=0;l<8;l++)game.world.Box("Starter grid box",finish+new Vector3(-2-l*1.6f,.085f,l%2==0?-.9f:.9f),new Vector3(.035f,.006f,.65f),game.world.Surface("PaintWhite"),root);game.world.root=previous;}
        /// <summary>
        /// Renders each palette kind once into a cached 256×160 texture. A throwaway copy of the
        /// piece is built 3000 below the editor on layer 12, which the editor camera culls. A
        /// disabled orthographic camera that sees only layer 12 renders it through an explicit
        /// Render call. RenderTexture.active is saved and restored around ReadPixels. Because the
        /// preview name lacks "ghost", the tile gets real asphalt. The preview is deactivated
        /// afterwards rather than destroyed.
        /// </summary>
        Texture2D Thumbnail(int kind){if(thumbnails.ContainsKey(kind))return thumbnails[kind];Transform previousRoot=root,previousWorld=game.world.root;Transform preview=new GameObject("Road palette preview").transform;preview.SetParent(transform,false);preview.localPosition=new Vector3(0,-3000,0);root=preview;game.world.root=preview;DrawPiece(Piece(0,0,kind),Color.white);foreach(Transform child in preview.GetComponentsInChildren<Transform>())child.gameObject.layer=12;var shot=new GameObject("Road preview camera").AddComponent<Camera>();shot.transform.SetParent(preview,false);shot.transform.localPosition=new Vector3(0,10,-7);shot.transform.LookAt(preview.position);shot.orthographic=true;shot.orthographicSize=7.2f;shot.clearFlags=CameraClearFlags.SolidColor;shot.backgroundColor=new Color(.06f,.09f,.08f);shot.cullingMask=1<<12;shot.enabled=false;var target=new RenderTexture(256,160,24);shot.targetTexture=target;shot.Render();var active=RenderTexture.active;RenderTexture.active=target;var texture=new Texture2D(256,160,TextureFormat.RGB24,false);texture.ReadPixels(new Rect(0,0,256,160),0,0);texture.Apply();RenderTexture.active=active;shot.targetTexture=null;target.Release();Destroy(target);preview.gameObject.SetActive(false);root=previousRoot;game.world.root=previousWorld;thumbnails[kind]=texture;return texture;}
        /// <summary>
        /// Destroys every child of this object, including table root, ghost, previews, camera and
        /// light, and drops the references so Rebuild creates them anew.
        /// </summary>
        public void Close(){CancelPlacement();foreach(Transform child in transform)Destroy(child.gameObject);root=null;camera=null;ghost=null;}
        /// <summary>
        /// A missing saved draft, or one with fewer than five pieces, is replaced by the default
        /// start block of five straights at q −2..2 on row 0. History is cleared, so undo cannot
        /// reach into an earlier session.
        /// </summary>
        public void Open(){game.world.Clear();Shader.SetGlobalFloat("_RRWorldScale",1);draft=Store.Read<HexDraft>("hex-track-draft-v1.json");if(draft==null||draft.pieces==null||draft.pieces.Count<5){draft=new HexDraft();for(int q=-2;q<=2;q++)draft.pieces.Add(Piece(q,0,0));}draft.tile_radius=TileRadius;undo.Clear();redo.Clear();CancelPlacement();focus=Vector3.zero;zoom=51;Rebuild();}
        /// <summary>
        /// Backs up the current map under a unique name (UTC timestamp plus six GUID hex
        /// characters) before discarding it; if that write fails, nothing else changes. Remember
        /// runs only after a successful backup, so UNDO also restores the old map. The backup's
        /// full path goes into the import field.
        /// </summary>
        public void NewMap(){string backup="";if(draft!=null&&draft.pieces!=null&&draft.pieces.Count>0){backup=System.IO.Path.Combine("HexBackups","draft-"+System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+System.Guid.NewGuid().ToString("N").Substring(0,6)+".json");Directory.CreateDirectory(Store.PathFor("HexBackups"));if(!Store.Write(backup,draft)){status=Store.Error+". New map cancelled; your current map is unchanged.";return;}}Remember();draft=new HexDraft{name="Untitled circuit"};for(int q=-2;q<=2;q++)draft.pieces.Add(Piece(q,0,0));CancelPlacement();focus=Vector3.zero;zoom=51;yaw=0;pitch=65;importPath=backup==""?"":Store.PathFor(backup);Rebuild();draft.tile_radius=TileRadius;status="New map started with the start/pit section. UNDO restores your previous map; its backup is ready below for IMPORT JSON.";}
        /// <summary>
        /// Redo is cleared because a new edit starts a new branch of history.
        /// </summary>
        void Remember(){undo.Push(JsonUtility.ToJson(draft));redo.Clear();}
        /// <summary>
        /// Regenerates the whole table from the draft. Destroying the old root also removes the
        /// ghost, conflict lines and outlines parented under it.
        /// </summary>
        public void Rebuild()
        {
            // The grid spans rows −7..7 and columns −10..10, skipping centres beyond |x| 87 so it
            // stays on the 189×159 table. Corners sit at 30°+60°·i, the pointy-top shape Center
            // assumes. Each hex draws its own six edges, so shared edges are drawn twice.
            draft.tile_radius=TileRadius;if(root!=null)Destroy(root.gameObject);root=new GameObject("Hex creator table").transform;root.SetParent(transform);game.world.root=root;Material grass=game.world.Surface("Grass");game.world.Box("Table",new Vector3(0,-.18f,0),new Vector3(189,.25f,159),grass,root);Material grid=Flat(new Color(.2f,.29f,.23f));for(int r=-7;r<=7;r++)for(int q=-10;q<=10;q++){Vector3 c=Center(q,r);if(Mathf.Abs(c.x)>87)continue;for(int i=0;i<6;i++){float a0=(30+i*60)*Mathf.Deg2Rad,a1=(30+(i+1)*60)*Mathf.Deg2Rad;var l=new GameObject("Hex grid").AddComponent<LineRenderer>();l.transform.SetParent(root,false);l.useWorldSpace=false;l.sharedMaterial=grid;l.startWidth=l.endWidth=.025f;l.positionCount=2;l.SetPosition(0,c+new Vector3(Mathf.Cos(a0)*TileRadius,.015f,Mathf.Sin(a0)*TileRadius));l.SetPosition(1,c+new Vector3(Mathf.Cos(a1)*TileRadius,.015f,Mathf.Sin(a1)*TileRadius));}}
            foreach(var p in draft.pieces)DrawPiece(p,new Color(.12f,.19f,.22f));
            // The start area centres on the third start piece, two columns east of pieces[0]. The
            // camera and light are parented to this object, not the root, so they survive Rebuild
            // and are created only once. The camera culls layers 9–12, which keeps the layer-12
            // thumbnail previews out of view.
            Vector2Int startCell=new Vector2Int(draft.pieces[0].q+2,draft.pieces[0].r);DrawStartArea(startCell);if(camera==null){camera=new GameObject("Hex creator camera").AddComponent<Camera>();camera.transform.SetParent(transform);camera.nearClipPlane=.03f;camera.farClipPlane=700;camera.orthographic=true;camera.cullingMask=~((1<<9)|(1<<10)|(1<<11)|(1<<12));camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.035f,.05f,.07f);var light=new GameObject("Editor light").AddComponent<Light>();light.transform.SetParent(transform);light.type=LightType.Directional;light.intensity=1;light.transform.rotation=Quaternion.Euler(65,20,0);}UpdateCamera();
        }
        readonly Dictionary<Color,Material> flats=new Dictionary<Color,Material>();
        /// <summary>
        /// Caches one unlit material per colour, so outlines and ghosts share materials across
        /// rebuilds instead of creating new ones.
        /// </summary>
        Material Flat(Color color){if(flats.TryGetValue(color,out var material))return material;material=new Material(Resources.Load<Material>("UnlitEditor"));material.color=color;return flats[color]=material;}
        /// <summary>
        /// Draws asphalt, white edge lines and raised red/white kerbs on both sides, then an
        /// outline at height 0.03 so it sits above the 0.015 grid lines. Under a root whose name
        /// contains "ghost", the asphalt uses the flat tint, which is how placement previews turn
        /// green or red. Profile points are sorted by x so the left side, built from negative
        /// offsets, is in ascending order like the right.
        /// </summary>
        void DrawPiece(HexPiece p,Color color){var path=RRHexEditor.Path(p);bool isGhost=root.name.Contains("ghost");Transform previous=game.world.root;game.world.root=root;game.world.Strip("Hex asphalt road",path,new[]{new Vector2(-2.1f,0.07f),new Vector2(2.1f,0.07f)},isGhost?new[]{Flat(color)}:new[]{game.world.Surface("Asphalt")});foreach(float side in new[]{-1f,1f}){game.world.Strip("Hex road edge",path,new[]{new Vector2(side*1.98f,0.078f),new Vector2(side*2.03f,0.078f)}.OrderBy(v=>v.x).ToArray(),new[]{game.world.Surface("PaintWhite")});game.world.Strip("Hex contoured kerb",path,new[]{new Vector2(side*2.13f,.07f),new Vector2(side*2.20f,.12f),new Vector2(side*2.52f,.10f)}.OrderBy(v=>v.x).ToArray(),new[]{game.world.Surface("PaintRed"),game.world.Surface("PaintWhite")},.65f);}game.world.root=previous;Vector3 cell=Center(p.q,p.r);Material outline=Flat(new Color(.28f,.38f,.31f));for(int i=0;i<6;i++){float a0=(30+i*60)*Mathf.Deg2Rad,a1=(30+(i+1)*60)*Mathf.Deg2Rad;var line=new GameObject("Piece outline").AddComponent<LineRenderer>();line.transform.SetParent(root,false);line.useWorldSpace=false;line.sharedMaterial=outline;line.startWidth=line.endWidth=.025f;line.positionCount=2;line.SetPosition(0,cell+new Vector3(Mathf.Cos(a0)*TileRadius,.03f,Mathf.Sin(a0)*TileRadius));line.SetPosition(1,cell+new Vector3(Mathf.Cos(a1)*TileRadius,.03f,Mathf.Sin(a1)*TileRadius));}}
        /// <summary>
        /// Brute-force nearest centre over rows −8..8 and columns −12..12. Points beyond that range
        /// map to the nearest edge cell, and on a tie the first cell found wins.
        /// </summary>
        Vector2Int Cell(Vector3 p){Vector2Int best=Vector2Int.zero;float score=float.MaxValue;for(int r=-8;r<=8;r++)for(int q=-12;q<=12;q++){float s=(Center(q,r)-p).sqrMagnitude;if(s<score){score=s;best=new Vector2Int(q,r);}}return best;}
        /// <summary>
        /// Cell-level test only: bounds, pit reservation and occupancy, with no road geometry.
        /// </summary>
        bool Available(Vector2Int cell,int ignore=-1)
        {
            // Refuses centres beyond |x| 84 or |z| 69, and the 5×2 block one and two rows below
            // the start origin. Example: with pieces[0] at (−2,0) the origin is (0,0), so cells
            // (−2..2,−1) and (−2..2,−2) are refused.
            Vector3 c=Center(cell.x,cell.y);if(Mathf.Abs(c.x)>84||Mathf.Abs(c.z)>69)return false;Vector2Int origin=new Vector2Int(draft.pieces[0].q+2,draft.pieces[0].r);Vector2Int offset=cell-origin;if((offset.y==-1||offset.y==-2)&&offset.x>=-2&&offset.x<=2)return false;
            // ignore excludes the piece being moved, so it may be dropped back on its own cell.
            return !draft.pieces.Where((p,i)=>i!=ignore).Any(p=>p.q==cell.x&&p.r==cell.y);
        }

        void UpdateCamera()
        {
            // The camera sits 220 back from focus along its view direction; being orthographic,
            // only zoom (orthographicSize) sets scale.
            if(camera==null)return;camera.orthographicSize=zoom;var rotation=Quaternion.Euler(pitch,yaw,0);camera.transform.position=focus-rotation*Vector3.forward*220;camera.transform.rotation=rotation;camera.transform.position-=camera.transform.right*12; // Keep the map clear of the creator panel.
        }
        /// <summary>
        /// Returns all placement state to idle and removes the ghost; the draft is not touched.
        /// </summary>
        public void CancelPlacement(){pending=99;moving=-1;original=null;rotated=false;palettePressed=fieldPressed=false;ghostKey="";if(ghost!=null)Destroy(ghost.gameObject);ghost=null;}
        /// <summary>
        /// The point is in virtual UI space. The three rectangles are the left panel, top bar and
        /// status bar drawn in DrawUI, so presses on them never reach the table.
        /// </summary>
        public static bool IsMapArea(Vector2 point){if(new Rect(15,15,320,1050).Contains(point))return false;if(new Rect(365,20,1520,90).Contains(point))return false;return !new Rect(365,935,1520,130).Contains(point);}
        public void Tick()
        {
            // Editor input is ignored unless the game is on the hex screen.
            if(game.screen!="hex")return;
            if(Input.GetKeyDown(KeyCode.Escape)){CancelPlacement();status="Selection cleared.";} // Clears a placement without changing the saved map.
            // Advances the entry by one side. Setting rotated stops HandlePointer from snapping
            // the entry back to an open road end.
            if(Input.GetKeyDown(KeyCode.R)){entry=(entry+1)%6;rotated=true;}
            // Undo fires only for Z together with the left Control key.
            if(Input.GetKeyDown(KeyCode.Z)&&(Input.GetKey(KeyCode.LeftControl)))Undo();
            if(Input.GetMouseButton(1)){yaw+=Input.GetAxis("Mouse X")*3;pitch=Mathf.Clamp(pitch-Input.GetAxis("Mouse Y")*3,20,88);}
            // Each scroll step changes zoom by 8% of its current value, within 22.5..150. Example:
            // 51 with one step up becomes 51 − 4.08 = 46.92.
            zoom=Mathf.Clamp(zoom-Input.mouseScrollDelta.y*zoom*.08f,22.5f,150);
            // Pans along world x and z regardless of yaw, at 30 units per second of unscaled time,
            // so the game's time scale does not affect it.
            float h=((Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0)),v=((Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0));focus+=new Vector3(h,0,v)*Time.unscaledDeltaTime*30;UpdateCamera();
            HandlePointer(Input.mousePosition,Input.GetMouseButtonDown(0),Input.GetMouseButtonUp(0));
        }
        /// <summary>
        /// Runs one pointer gesture per frame: selection on press, hover and ghost every frame,
        /// commit on release. A release commits only if its press began on a palette button or on
        /// the map.
        /// </summary>
        public void HandlePointer(Vector2 screenPoint,bool pressed,bool released)
        {
            // onMap requires the raw pointer to be inside the window and the virtual point to be
            // outside every panel.
            if(camera==null)return;Vector2 point=RRGame.ScreenToVirtual(screenPoint,Screen.width,Screen.height);bool onMap=screenPoint.x>=0&&screenPoint.x<Screen.width&&screenPoint.y>=0&&screenPoint.y<Screen.height&&IsMapArea(point);
            // The palette rectangles and kind order match the buttons DrawUI draws. Choosing a
            // kind cancels any move in progress and resets the entry to side 3.
            if(pressed){palettePressed=fieldPressed=false;int[] kinds={0,-1,1,-2,2};for(int i=0;i<5;i++)if(new Rect(35,140+i*70,280,60).Contains(point)){CancelPlacement();pending=kinds[i];entry=3;palettePressed=true;status="Road selected. Click the grass to place it, or drag it there. R rotates; Esc clears selection.";break;}if(!palettePressed&&onMap)fieldPressed=true;}
            // A ray that never meets the ground plane ends the frame early, before any release is
            // handled. On empty grass FindIndex returns −1, which leaves move mode off.
            Ray ray=camera.ScreenPointToRay(screenPoint);if(!new Plane(Vector3.up,0).Raycast(ray,out float enter))return;hover=Cell(ray.GetPoint(enter));valid=Available(hover,moving);if(pressed&&fieldPressed&&pending==99){moving=draft.pieces.FindIndex(p=>p.q==hover.x&&p.r==hover.y);if(moving>=0){original=draft.pieces.Select(p=>p.Copy()).ToList();pending=draft.pieces[moving].kind;entry=draft.pieces[moving].entry;rotated=false;}} // Picking a placed road turns the mouse action into move mode.
            // The first placed piece whose exit leads into the hover cell wins, and the entry is
            // turned to face it. Example: a piece at (2,0) exiting side 0 gives hover (3,0) entry
            // 3.
            if(pending!=99&&!rotated&&moving<0) // New roads include their own connector. A rotated new piece is a real edit and must open its valid end.
                foreach(var p in draft.pieces)if(new Vector2Int(p.q,p.r)+RRHexEditor.dirs[p.exit]==hover){entry=(p.exit+3)%6;break;}
            // Exact road geometry decides validity. Adjacent hexes do not reserve a whole hex footprint.
            valid=pending==99?Available(hover,moving):PlacementIssue(RRHexEditor.Piece(hover.x,hover.y,pending,entry),moving)=="";
            // Grabbing any of the first five pieces moves the whole start block, so validity comes
            // from the block test at the offset from the grabbed piece's original cell.
            if(moving>=0&&moving<5&&original!=null)valid=CanMoveStart(hover-new Vector2Int(original[moving].q,original[moving].r));
            // The ghost is rebuilt only when the key, built from hover, kind, entry, validity and
            // move index, changes. root is swapped to a new child named so that DrawPiece tints
            // it. A start move draws all five straights and the start area shifted by the offset.
            // A red single-piece ghost also gets amber lines over the roads it collides with.
            string key=hover+":"+pending+":"+entry+":"+valid+":"+moving;if(pending!=99&&onMap){if(ghost==null||ghostKey!=key){ghostKey=key;if(ghost!=null)Destroy(ghost.gameObject);Transform previous=root;root=new GameObject("Hex placement ghost").transform;root.SetParent(previous);if(moving>=0&&moving<5&&original!=null){Vector2Int offset=hover-new Vector2Int(original[moving].q,original[moving].r);for(int i=0;i<5;i++)DrawPiece(RRHexEditor.Piece(original[i].q+offset.x,original[i].r+offset.y,0),valid?new Color(.1f,.6f,.4f):new Color(.6f,.1f,.1f));DrawStartArea(new Vector2Int(original[0].q+offset.x+2,original[0].r+offset.y));}else DrawPiece(RRHexEditor.Piece(hover.x,hover.y,pending,entry),valid?new Color(.1f,.6f,.4f):new Color(.6f,.1f,.1f));if(!valid&&(moving<0||moving>=5))HighlightRoadConflict(RRHexEditor.Piece(hover.x,hover.y,pending,entry));ghost=root;root=previous;}}
            // Clearing the key makes the ghost rebuild when the pointer returns to the map.
            if(!onMap&&ghost!=null){Destroy(ghost.gameObject);ghost=null;ghostKey="";}
            // Both press flags clear on every release, which supports both drag and
            // click-then-click. A palette press released off the map keeps the selection, and the
            // next press on grass commits when it is released.
            if(!released)return;bool placementGesture=fieldPressed||palettePressed;palettePressed=fieldPressed=false;if(pending==99||!placementGesture)return;
            // Releasing off the map cancels a move but keeps a new-road selection.
            if(!onMap){if(moving>=0){CancelPlacement();status="Move cancelled; the original piece stays in place.";}else status="Road selected. Click the grass to place it. R rotates; Esc clears selection.";return;}
            // An invalid drop reports why. A move is cancelled, while a new-road selection stays
            // for another try.
            if(!valid){status=moving>=0&&moving<5?"The start/pit section would overlap another piece or leave the table.":PlacementIssue(RRHexEditor.Piece(hover.x,hover.y,pending,entry),moving);if(moving>=0)CancelPlacement();return;}
            // A successful drop clears the selection, so each new road needs a fresh palette pick.
            if(moving>=0&&moving<5)MoveStart(hover-new Vector2Int(original[moving].q,original[moving].r));else PlaceRoad(hover.x,hover.y,pending,entry);CancelPlacement();
        }
        /// <summary>
        /// Shifts the first five pieces by delta on a copy. It commits only if no other piece lies
        /// on the shifted start row (origin ±2 columns) or the two pit rows beneath it, and every
        /// start cell stays within |x| 84 and |z| 69. Port connections are not rechecked here; the
        /// status shown by later placements reports them.
        /// </summary>
        public void MoveStart(Vector2Int delta){if(delta==Vector2Int.zero)return;var copy=draft.pieces.Select(p=>p.Copy()).ToList();for(int i=0;i<5;i++){copy[i].q+=delta.x;copy[i].r+=delta.y;}Vector2Int o=new Vector2Int(copy[0].q+2,copy[0].r);if(copy.Skip(5).Any(p=>(p.r-o.y==0&&Mathf.Abs(p.q-o.x)<=2)||((p.r-o.y==-1||p.r-o.y==-2)&&Mathf.Abs(p.q-o.x)<=2))){status="The start/pit section would overlap another piece.";return;}if(copy.Take(5).Any(p=>Mathf.Abs(RRHexEditor.Center(p.q,p.r).x)>84||Mathf.Abs(RRHexEditor.Center(p.q,p.r).z)>69)){status="Start section must stay on the table.";return;}Remember();draft.pieces=copy;Rebuild();status="Moved the complete start/pit section.";}
        /// <summary>
        /// Only a single connected loop yields the message starting with "CONNECTED", which callers
        /// test with StartsWith. Load and import reject only messages containing "invalid" or
        /// "Unsupported".
        /// </summary>
        public static string Validate(HexDraft d)
        {
            // Accepts 5..300 pieces.
            if(d==null||d.pieces==null||d.schema!="rogue-racing-hex"||d.version!=1)return "Unsupported hex file.";if(d.pieces.Count<5||d.pieces.Count>300)return "A start section and connected roads are required.";var map=new Dictionary<Vector2Int,HexPiece>();
            // Each piece needs ports in 0..5 that differ, |kind| at most 2, a cell of its own, a
            // centre within |x| 90 and |z| 75, and an exit equal to what Piece derives from its
            // kind and entry.
            foreach(var p in d.pieces){var cell=new Vector2Int(p.q,p.r);if(p.entry<0||p.entry>5||p.exit<0||p.exit>5||p.entry==p.exit||Mathf.Abs(p.kind)>2||map.ContainsKey(cell))return "Overlapping or invalid tiles.";if(Mathf.Abs(RRHexEditor.Center(p.q,p.r).x)>90||Mathf.Abs(RRHexEditor.Center(p.q,p.r).z)>75)return "A tile is outside the table.";if(RRHexEditor.Piece(p.q,p.r,p.kind,p.entry).exit!=p.exit)return "Tile shape and ports disagree.";map[cell]=p;}
            // Every exit must lead to an existing piece whose entry is the facing side,
            // (exit+3)%6.
            foreach(var p in d.pieces){var next=new Vector2Int(p.q,p.r)+dirs[p.exit];if(!map.ContainsKey(next)||map[next].entry!=((p.exit+3)%6))return "Open connection at hex "+p.q+", "+p.r+".";}
            // Each exit has a matching entry and cells are unique, so following exits from
            // pieces[0] must return to it. Any piece not visited belongs to another loop. Example:
            // ConnectedExample visits all 20 of its pieces.
            var seen=new HashSet<Vector2Int>();var cur=new Vector2Int(d.pieces[0].q,d.pieces[0].r);while(!seen.Contains(cur)){seen.Add(cur);cur+=dirs[map[cur].exit];}if(seen.Count!=d.pieces.Count)return "Separate loops are not supported.";return "CONNECTED LOOP · ready to export";
        }
        /// <summary>
        /// Undo and Redo swap JSON snapshots between the stacks without calling Remember, so the
        /// opposite stack is kept.
        /// </summary>
        public void Undo(){if(undo.Count==0)return;redo.Push(JsonUtility.ToJson(draft));draft=JsonUtility.FromJson<HexDraft>(undo.Pop());Rebuild();}
        void Redo(){if(redo.Count==0)return;undo.Push(JsonUtility.ToJson(draft));draft=JsonUtility.FromJson<HexDraft>(redo.Pop());Rebuild();}
        public void DrawUI()
        {
            game.Panel(new Rect(15,15,320,1050));game.Text(new Rect(35,35,280,70),"HEX CREATOR",28);string[] names={"STRAIGHT","LEFT SWEEP","RIGHT SWEEP","LEFT TIGHT","RIGHT TIGHT"};int[] kinds={0,-1,1,-2,2};
            // Each button and its thumbnail share one rectangle; the label is padded with spaces
            // so it starts past the 92-wide image. The highlight marks the selected kind only for
            // a new road, not during a move.
            for(int i=0;i<5;i++){Rect b=new Rect(35,140+i*70,280,60);Color oldColor=GUI.backgroundColor;if(pending==kinds[i]&&moving<0)GUI.backgroundColor=new Color(.35f,.95f,.8f);game.Button(b,"             "+names[i]);GUI.backgroundColor=oldColor;GUI.DrawTexture(new Rect(b.x+5,b.y+3,92,54),Thumbnail(kinds[i]),ScaleMode.ScaleToFit);}
            if(game.Button(new Rect(35,525,130,50),"UNDO"))Undo();if(game.Button(new Rect(180,525,130,50),"REDO"))Redo();
            // Overwrites the single draft file that Open and LOAD DRAFT read.
            if(game.Button(new Rect(35,600,275,55),"SAVE DRAFT"))status=Store.Write("hex-track-draft-v1.json",draft)?"Draft saved.":Store.Error+".";
            // A draft with open ends or separate loops still loads so it can be finished. It is
            // blocked only by a message containing "invalid" or "Unsupported", or by fewer than
            // five pieces, and in that case the status text stays as it was.
            if(game.Button(new Rect(35,670,275,55),"LOAD DRAFT")){var d=Store.Read<HexDraft>("hex-track-draft-v1.json");string reason=Validate(d);if(d!=null&&d.pieces!=null&&d.pieces.Count>=5&&!reason.Contains("invalid")&&!reason.Contains("Unsupported")){Remember();draft=d;Rebuild();status=reason;}}
            // Export writes indented JSON to a fixed file name in Exports, replacing any earlier
            // export, and puts that path into the import field.
            if(game.Button(new Rect(35,740,275,55),"EXPORT JSON")){status=Validate(draft);if(status.StartsWith("CONNECTED")){string folder=Store.PathFor("Exports");Directory.CreateDirectory(folder);string file=System.IO.Path.Combine(folder,"rogue-racing-hex-track.json");File.WriteAllText(file,JsonUtility.ToJson(draft,true));status="Exported: "+file;importPath=file;}}
            // Leaving for decoration destroys the table root and the camera. Rebuild checks the
            // camera for null and recreates it later.
            if(game.Button(new Rect(35,810,275,55),"DECORATE EXISTING TRACK")){game.Go("decorate");if(root!=null)Destroy(root.gameObject);if(camera!=null)Destroy(camera.gameObject);}
            // Validate runs again on every UI pass, and its result is passed as the button's third
            // argument.
            if(game.Button(new Rect(35,880,275,55),"TEST DRIVE LOOP",Validate(draft).StartsWith("CONNECTED")))game.StartHexTest();
            if(game.IconButton(new Rect(35,955,80,80),0,"Back"))
            {
                // Back always writes the draft and ignores whether the write succeeded.
                Store.Write("hex-track-draft-v1.json",draft);
                if(root!=null)Destroy(root.gameObject);
                if(camera!=null)Destroy(camera.gameObject);
                game.Go(game.studioBack);
            }
            // The name field takes up to 120 characters and edits the draft directly, outside the
            // undo history.
            game.Panel(new Rect(365,20,1520,90));draft.name=GUI.TextField(new Rect(390,42,330,45),draft.name,120);if(game.Button(new Rect(745,38,210,50),"NEW MAP"))NewMap();if(game.Button(new Rect(975,38,230,50),"EXAMPLE LOOP")){Remember();draft=ConnectedExample();Rebuild();status="Connected example loaded. Move pieces or TEST DRIVE LOOP.";}game.Text(new Rect(1210,40,650,55),"Click or drag pieces · R rotate · Right-drag orbit\nScroll zoom · WASD move",16);
            // Import refuses files over 1,000,000 bytes and applies the same acceptance rule as
            // LOAD DRAFT. Every failure, including a missing file, unreadable JSON or a null
            // result, is caught and shown as "Import failed", and the current draft is left
            // untouched.
            game.Panel(new Rect(365,935,1520,130));game.Text(new Rect(390,945,1470,48),status,18);importPath=GUI.TextField(new Rect(390,1000,1140,40),importPath);if(game.Button(new Rect(1555,995,290,48),"IMPORT JSON")){try{if(new FileInfo(importPath).Length>1000000)throw new System.Exception("File too large");var imported=JsonUtility.FromJson<HexDraft>(File.ReadAllText(importPath));var reason=Validate(imported);if(imported.pieces.Count<5||reason.Contains("invalid")||reason.Contains("Unsupported"))throw new System.Exception(reason);Remember();draft=imported;Rebuild();status=reason;}catch(System.Exception error){status="Import failed: "+error.Message;}}
        }
        /// <summary>
        /// Returns an empty string when the candidate fits, otherwise the reason. A neighbour whose
        /// port mates with one of the candidate's ports marks it connected and skips the overlap
        /// test for that pair. A neighbour with any port on the shared edge that does not mate is a
        /// misalignment. Every other piece must pass the footprint test. Example: candidate (3,0)
        /// with entry 3 beside (2,0) with exit 0 gives offset dirs[3], and 0 = (3+3)%6, so they
        /// mate.
        /// </summary>
        public string PlacementIssue(HexPiece candidate,int ignore=-1){if(!Available(new Vector2Int(candidate.q,candidate.r),ignore))return "That hex is occupied, reserved for the pits or outside the table.";bool connected=false;var candidatePath=RRHexEditor.Path(candidate);foreach(var item in draft.pieces.Select((piece,index)=>new{piece,index})){if(item.index==ignore)continue;var other=item.piece;var offset=new Vector2Int(other.q-candidate.q,other.r-candidate.r);int direction=System.Array.IndexOf(dirs,offset);if(direction>=0&&((candidate.exit==direction&&other.entry==(direction+3)%6)||(candidate.entry==direction&&other.exit==(direction+3)%6))){connected=true;continue;}if(direction>=0&&(candidate.entry==direction||candidate.exit==direction||other.entry==(direction+3)%6||other.exit==(direction+3)%6))return "The road ends do not line up. Rotate the piece to match the open connection.";if(RRHexEditor.RoadFootprintsOverlap(candidatePath,RRHexEditor.Path(other)))return "The kerb crosses the amber road at hex "+other.q+", "+other.r+". Use a wider first bend or leave more clearance.";} // Overlapping road strips on another axis make the loop ambiguous.
            // At least one mating neighbour is required, so an isolated piece is refused.
            return connected?"":"Connect this piece to an open road end.";}
        void HighlightRoadConflict(HexPiece candidate){var candidatePath=RRHexEditor.Path(candidate);foreach(var other in draft.pieces){if(moving>=0&&draft.pieces[moving]==other)continue;var direction=System.Array.IndexOf(dirs,new Vector2Int(other.q-candidate.q,other.r-candidate.r));if(direction>=0&&((candidate.exit==direction&&other.entry==(direction+3)%6)||(candidate.entry==direction&&other.exit==(direction+3)%6)))continue;if(!RRHexEditor.RoadFootprintsOverlap(candidatePath,RRHexEditor.Path(other)))continue;var line=new GameObject("Amber road clearance conflict").AddComponent<LineRenderer>();line.transform.SetParent(root,false);line.useWorldSpace=false;line.positionCount=25;line.startWidth=line.endWidth=.2f;line.sharedMaterial=Flat(new Color(1,.65f,.08f));line.SetPositions(RRHexEditor.Path(other).Select(point=>point+Vector3.up*.18f).ToArray());}}
        /// <summary>
        /// Offsets each centre-line point 2.52 to each side, the outer kerb edge in DrawPiece. The
        /// offset runs along the perpendicular of a central-difference tangent, one-sided at the
        /// ends. The result alternates left and right points per sample, flattened to (x, z).
        /// </summary>
        static UnityEngine.Vector2[] RoadEdge(List<UnityEngine.Vector3> path){UnityEngine.Vector2[] points=new UnityEngine.Vector2[path.Count*2];for(int i=0;i<path.Count;i++){UnityEngine.Vector3 forward=(path[Mathf.Min(i+1,path.Count-1)]-path[Mathf.Max(i-1,0)]).normalized;UnityEngine.Vector3 across=new UnityEngine.Vector3(-forward.z,0,forward.x)*2.52f;points[i*2]=new UnityEngine.Vector2((path[i]-across).x,(path[i]-across).z);points[i*2+1]=new UnityEngine.Vector2((path[i]+across).x,(path[i]+across).z);}return points;}
        struct RoadQuad{public UnityEngine.Vector2[] points;public UnityEngine.Rect bounds;}
        /// <summary>
        /// Samples i and i+1 form a quad ordered left i, right i, right i+1, left i+1, so its
        /// corners run around the outline as the axis test needs. 25 points give 24 quads, each
        /// with an axis-aligned box for quick rejection.
        /// </summary>
        static RoadQuad[] RoadQuads(List<UnityEngine.Vector3> path){UnityEngine.Vector2[] edge=RoadEdge(path);RoadQuad[] quads=new RoadQuad[path.Count-1];for(int i=0;i<quads.Length;i++){UnityEngine.Vector2[] points={edge[i*2],edge[i*2+1],edge[i*2+3],edge[i*2+2]};var min=points[0];var max=points[0];foreach(UnityEngine.Vector2 point in points){min=UnityEngine.Vector2.Min(min,point);max=UnityEngine.Vector2.Max(max,point);}quads[i]=new RoadQuad{points=points,bounds=UnityEngine.Rect.MinMaxRect(min.x,min.y,max.x,max.y)};}return quads;}
        /// <summary>
        /// The broad phase grows the centre-line bounds by 5.04 in size, which is 2.52 per side,
        /// the footprint half-width; disjoint boxes mean no overlap. Otherwise up to 24×24 quad
        /// pairs are tested, skipping pairs whose boxes miss.
        /// </summary>
        public static bool RoadFootprintsOverlap(List<UnityEngine.Vector3> a,List<UnityEngine.Vector3> b){var bounds=new UnityEngine.Bounds(a[0],UnityEngine.Vector3.zero);var other=new UnityEngine.Bounds(b[0],UnityEngine.Vector3.zero);foreach(var point in a)bounds.Encapsulate(point);foreach(var point in b)other.Encapsulate(point);bounds.Expand(new UnityEngine.Vector3(5.04f,1,5.04f));other.Expand(new UnityEngine.Vector3(5.04f,1,5.04f));if(!bounds.Intersects(other))return false;RoadQuad[] quadsA=RoadQuads(a),quadsB=RoadQuads(b);foreach(RoadQuad quadA in quadsA)foreach(RoadQuad quadB in quadsB)if(quadA.bounds.Overlaps(quadB.bounds)&&QuadsOverlap(quadA.points,quadB.points))return true;return false;}
        /// <summary>
        /// Separating-axis test over the edge normals of both quads, exact for convex quads. The
        /// quads count as overlapping only if their projections overlap on all eight axes.
        /// </summary>
        static bool QuadsOverlap(UnityEngine.Vector2[] a,UnityEngine.Vector2[] b){foreach(var points in new[]{a,b})for(int i=0;i<4;i++){var edge=points[(i+1)%4]-points[i];UnityEngine.Vector2 axis=new UnityEngine.Vector2(-edge.y,edge.x).normalized;float minA=float.MaxValue,maxA=float.MinValue,minB=minA,maxB=maxA;foreach(var point in a){float p=UnityEngine.Vector2.Dot(point,axis);minA=Mathf.Min(minA,p);maxA=Mathf.Max(maxA,p);}foreach(var point in b){float p=UnityEngine.Vector2.Dot(point,axis);minB=Mathf.Min(minB,p);maxB=Mathf.Max(maxB,p);}
            // Two strokes may only touch along a boundary band; a rendered asphalt
            // mesh has finite thickness. Permit that exact tangent, not lane encroachment.
            if(Mathf.Min(maxA,maxB)-Mathf.Max(minA,minB)<.015f)return false;}return true;}
        /// <summary>
        /// Throws the Validate message unless the loop is connected. Walks from pieces[0] along
        /// exits, appending each centre line and dropping points within 0.0001 of the previous, so
        /// shared joins appear once; lengths is cumulative distance. Each bend's range starts one
        /// point back to include its join. The last point repeats the first, which the closure
        /// check uses. lap = 5000 / laps (clamped 1..10). Example: 5 laps over 300 gives lap 1000
        /// and pit offsets of 23.38/300·1000 ≈ 77.9. Sweeps get corner bounds 80–120, tight bends
        /// 40–80.
        /// </summary>
        public static TrackDef CompileTrack(HexDraft draft){string reason=Validate(draft);if(!reason.StartsWith("CONNECTED"))throw new System.Exception(reason);var cells=draft.pieces.ToDictionary(p=>new Vector2Int(p.q,p.r));var points=new List<Vector3>();var lengths=new List<float>();var corners=new List<(int entry,int exit,int kind)>();Vector2Int cell=new Vector2Int(draft.pieces[0].q,draft.pieces[0].r);for(int i=0;i<draft.pieces.Count;i++){var piece=cells[cell];int start=points.Count;foreach(var point in Path(piece)){if(points.Count==0||Vector3.Distance(points[points.Count-1],point)>=.0001f){float length=points.Count==0?0:lengths[lengths.Count-1]+Vector3.Distance(points[points.Count-1],point);points.Add(point);lengths.Add(length);}}if(piece.kind!=0)corners.Add((Mathf.Max(0,start-1),points.Count-1,piece.kind));cell+=dirs[piece.exit];}if(Vector3.Distance(points[0],points[points.Count-1])>.01f)throw new System.Exception("Road endpoints do not meet");float total=lengths[lengths.Count-1];var track=new TrackDef{id=-1,pitSide=-1,pitEntryOffset=StartPitSpan/total*(5000f/Mathf.Clamp(draft.laps,1,10)),pitExitOffset=StartPitSpan/total*(5000f/Mathf.Clamp(draft.laps,1,10)),name=draft.name,region="Workshop",laps=Mathf.Clamp(draft.laps,1,10),lap=5000f/Mathf.Clamp(draft.laps,1,10),finish=5000f,length=total,startOffset=total-Mathf.Sqrt(3)*TileRadius*2.5f,points=points.ToArray(),lengths=lengths.ToArray()};track.corners=corners.Select((bend,index)=>new CornerDef{name="Corner "+(index+1),min=Mathf.Abs(bend.kind)==1?80:40,max=Mathf.Abs(bend.kind)==1?120:80,entry=lengths[bend.entry]/total*track.lap,exit=lengths[bend.exit]/total*track.lap}).ToArray();return track;}
        /// <summary>
        /// Side-effect-free form of MoveStart's checks, used every frame to colour the ghost. It
        /// tests the same table bounds and the same start-row and pit-row conflicts around the
        /// shifted origin.
        /// </summary>
        public bool CanMoveStart(Vector2Int delta)
        {
            var cells=draft.pieces.Take(5).Select(p=>new Vector2Int(p.q+delta.x,p.r+delta.y)).ToArray();Vector2Int origin=new Vector2Int(cells[0].x+2,cells[0].y);
            return !cells.Any(p=>Mathf.Abs(RRHexEditor.Center(p.x,p.y).x)>84||Mathf.Abs(RRHexEditor.Center(p.x,p.y).z)>69)&&!draft.pieces.Skip(5).Any(p=>(p.r-origin.y==0&&Mathf.Abs(p.q-origin.x)<=2)||((p.r-origin.y==-1||p.r-origin.y==-2)&&Mathf.Abs(p.q-origin.x)<=2));
        }
        public bool PlaceRoad(int q,int r,int kind,int orientation)
        {
            // The move index makes PlacementIssue ignore the piece's own old cell. A moved
            // ordinary piece is replaced at its index, keeping list order; a new piece is
            // appended. The status then adds the loop's Validate message.
            var candidate=RRHexEditor.Piece(q,r,kind,orientation);string problem=PlacementIssue(candidate,moving);if(problem!=""){status=problem;return false;}Remember();if(moving>=5)draft.pieces[moving]=candidate;else draft.pieces.Add(candidate);Rebuild();status="Piece placed. "+RRHexEditor.Validate(draft);return true;
        }
        /// <summary>
        /// Builds a 20-piece loop: start straights running +q along row 0, then six kind -1 bends
        /// of 60° each, joined by straights, for a full 360°. Example: (3,0) enters at 3 and exits
        /// at (3+4)%6 = 1 into (3,1). The last bend, at (−3,0), exits at side 0 into (−2,0), which
        /// closes the loop.
        /// </summary>
        public static HexDraft ConnectedExample()
        {
            var bottom=new HexDraft{name="Workshop test circuit"};for(int q=-2;q<=2;q++)bottom.pieces.Add(RRHexEditor.Piece(q,0,0));
            bottom.pieces.AddRange(new[]{RRHexEditor.Piece(3,0,-1,3),RRHexEditor.Piece(3,1,0,4),RRHexEditor.Piece(3,2,-1,4),RRHexEditor.Piece(2,3,0,5),RRHexEditor.Piece(1,4,-1,5)});
            // Row 4 runs back towards −q from (0,4) to (−4,4), each piece entering at side 0 and
            // leaving at side 3.
            for(int q=0;q>=-4;q--)bottom.pieces.Add(RRHexEditor.Piece(q,4,0,0));
            bottom.pieces.AddRange(new[]{RRHexEditor.Piece(-5,4,-1,0),RRHexEditor.Piece(-5,3,0,1),RRHexEditor.Piece(-5,2,-1,1),RRHexEditor.Piece(-4,1,0,2),RRHexEditor.Piece(-3,0,-1,2)});return bottom;
        }
    }
}
