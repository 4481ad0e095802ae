/*
 * Builds and animates a weapon's muzzle flash and its gun smoke. Create builds a hidden hierarchy
 * under the given parent: a burst quad, a crossed-quad flame cone and a point light. Trigger
 * randomises the flash's size and life and shows it, and Tick fades it each frame, turns the burst
 * toward the eye and hides it once its life ends. The shader choice, textures, cone mesh and smoke
 * material are built once and cached in statics that every flash shares. Smoke adds puffs to a
 * static list, TickSmoke moves, fades and removes them, and ClearSmoke empties the list.
 */
using System; using System.Collections.Generic;
using UnityEngine; using Il2CppInterop.Runtime.InteropTypes.Arrays;
namespace RadioStrike{
// The brief flash at the weapon's muzzle when it fires: a viewer-facing burst, a flame cone along the barrel
// and a short-lived point light, all of which fade to nothing within a fraction of a second. Additive blends
// where the flash shader has one, otherwise fading fire-coloured alpha-blended quads.

internal sealed class MuzzleFlash {
    /// <summary>
    /// Base life in seconds. Trigger scales it by 0.8 to 1.25, so a flash lasts between 0.056 s and
    /// 0.0875 s.
    /// </summary>
    const float Life=0.07f;
    /// <summary>
    /// _born starts far in the past, so any fade computed before the first Trigger is already past
    /// its end.
    /// </summary>
    float _born=-10f,_life=Life,_size=1f;
    static Texture2D _starTex,_flameTex;
    static Material _puffMat;
    static Mesh _cross;
    /// <summary>
    /// FlashShader sets this flag. It decides whether fades and Premul work on colour brightness or
    /// on alpha.
    /// </summary>
    static bool _additive;
    static Shader _shader;
    /// <summary>
    /// Marks the lookup as done even when it found nothing, so a missing shader is not searched for
    /// again on every Create.
    /// </summary>
    static bool _searched;
    GameObject _root;
    Transform _star,_cone;
    Material _starMat,_coneMat;
    Light _light;
    /// <summary>
    /// A random spin picked per shot and reapplied each frame after the burst turns toward the eye.
    /// </summary>
    float _starRoll;

    // size scales the flash and the reach of its light.
    public static MuzzleFlash Create(Transform parent,Vector3 localPos,float size){
        try{
            // FlashShader must run before NewMat and the texture builders, because they read
            // _shader and _additive. If no shader is found, Create returns null and callers get no
            // flash.
            if(FlashShader()==null)return null;
            var m=new MuzzleFlash{_size=size};
            m._root=new GameObject("RadioStrike_MuzzleFlash");
            m._root.transform.SetParent(parent,false);
            m._root.transform.localPosition=localPos;
            m._root.transform.localRotation=Quaternion.identity;
            m._starMat=NewMat(StarTex());m._coneMat=NewMat(FlameTex());
            var star=new GameObject("Burst");star.transform.SetParent(m._root.transform,false);
            // The burst gets its own quad mesh with white vertex colours so the vertices do not
            // tint the sprite. Destroy frees this mesh.
            star.AddComponent<MeshFilter>().sharedMesh=NvgFusion.Quad(false,1f,1f);SetWhite(star.GetComponent<MeshFilter>().sharedMesh);
            var sr=star.AddComponent<MeshRenderer>();sr.sharedMaterial=m._starMat;sr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;sr.receiveShadows=false;
            m._star=star.transform;
            var side=new GameObject("Cone");side.transform.SetParent(m._root.transform,false);
            side.AddComponent<MeshFilter>().sharedMesh=Cross();
            var fr=side.AddComponent<MeshRenderer>();fr.sharedMaterial=m._coneMat;fr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;fr.receiveShadows=false;
            m._cone=side.transform;
            // The light sits 0.15 units ahead along the barrel.
            var ln=new GameObject("Light");ln.transform.SetParent(m._root.transform,false);ln.transform.localPosition=new Vector3(0f,0f,0.15f);
            m._light=ln.AddComponent<Light>();m._light.type=LightType.Point;m._light.color=new Color(1f,0.62f,0.28f);
            // The light starts off at zero intensity. Its range scales with size: for example,
            // size 1.2 gives a range of 6.
            m._light.range=5f*size;m._light.intensity=0f;m._light.shadows=LightShadows.None;m._light.enabled=false;
            // The root stays inactive until Trigger, which also keeps Tick from doing anything
            // before then.
            m._root.SetActive(false);
            return m;
        }catch(Exception e){Main.Log.Warning("Muzzle flash: "+e.Message);return null;}
    }

    public void Trigger(){
        if(_root==null)return;
        _born=Time.time;_life=Life*UnityEngine.Random.Range(0.8f,1.25f);
        float s=_size*UnityEngine.Random.Range(0.8f,1.2f);
        _star.localScale=new Vector3(0.34f*s,0.34f*s,1f);
        // The cone is 0.2·s wide and 0.32 to 0.5·s long along z. Its two planes repeat every 90
        // degrees, so a random roll between 0 and 90 degrees covers every distinct look.
        _cone.localScale=new Vector3(0.2f*s,0.2f*s,UnityEngine.Random.Range(0.32f,0.5f)*s);
        _cone.localRotation=Quaternion.Euler(0f,0f,UnityEngine.Random.Range(0f,90f));
        _starRoll=UnityEngine.Random.Range(0f,360f);
        // Calls Update at once with no eye, so the first frame already has full colour and light;
        // the burst keeps its old facing until the next Tick.
        _root.SetActive(true);Update(Vector3.zero,false);
    }

    public void Tick(){
        if(_root==null||!_root.activeSelf)return;
        var e=Nvg.EyeTransform();
        // When there is no eye transform, the burst keeps its last orientation.
        Update(e!=null?e.position:Vector3.zero,e!=null);
    }

    void Update(Vector3 eye,bool haveEye){
        // u is the normalised age. The Max guards against dividing by zero, and once u reaches 1
        // the flash hides itself and turns off its light.
        float u=(Time.time-_born)/Mathf.Max(0.01f,_life);
        if(u>=1f){_root.SetActive(false);_light.enabled=false;return;}
        // Fades quadratically: at u = 0.5, a = 0.25.
        float a=1f-u;a*=a;
        var c=_additive?new Color(a,a,a,1f):new Color(1f,1f,1f,a);
        SetCol(_starMat,c);SetCol(_coneMat,c);
        float grow=1f+u*0.35f;
        var pos=_root.transform.position;
        if(haveEye){
            var to=eye-pos;
            // Points the burst's z axis away from the eye, using the muzzle's up, then adds the
            // roll. It is skipped when the eye sits on the muzzle, to avoid a zero-length
            // direction.
            if(to.sqrMagnitude>0.0001f)_star.rotation=Quaternion.LookRotation(-to.normalized,_root.transform.up) *Quaternion.Euler(0f,0f,_starRoll);
        }
        // Pushes the burst outward as it ages, from 0.04 to 0.054 units.
        _star.localPosition=new Vector3(0f,0f,0.04f*grow);
        // Light intensity follows the fade: at u = 0.5 with size 1 it is 4.5 × 0.25 = 1.125.
        _light.enabled=true;_light.intensity=4.5f*a*_size;
    }

    // Additive shaders fade by brightness (black is invisible); everything else by alpha.
    static void SetCol(Material m,Color c){
        // Legacy particle shaders double the tint colour, so halving it keeps the texture at its
        // own brightness.
        if(m.HasProperty("_TintColor"))m.SetColor("_TintColor",new Color(c.r*0.5f,c.g*0.5f,c.b*0.5f,c.a*0.5f));
        if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",c);
        if(m.HasProperty("_Color"))m.SetColor("_Color",c);
    }

    public void Destroy(){
        // Frees only what belongs to this flash: the burst mesh, the hierarchy and both materials.
        // The textures, cone mesh and shader are shared and kept. Nulling _root turns Trigger and
        // Tick into no-ops.
        try{if(_star!=null)UnityEngine.Object.Destroy(_star.GetComponent<MeshFilter>().sharedMesh);if(_root!=null)UnityEngine.Object.Destroy(_root);if(_starMat!=null)UnityEngine.Object.Destroy(_starMat);if(_coneMat!=null)UnityEngine.Object.Destroy(_coneMat);}catch{}
        _root=null;
    }

    // Gun smoke: rising, expanding, fading fumes drifting from the muzzle with the carrier's speed.
    // Puffs are advanced by TickSmoke and removed once their life runs out.
    class Puff{public GameObject Go;public Mesh M;public Vector3 Pos,Vel;public float Born,Life,Size0,Size1,Alpha,Roll;}
    /// <summary>
    /// One static list serves every flash and is advanced only by TickSmoke.
    /// </summary>
    static readonly List<Puff> Puffs=new List<Puff>();

    public static void Smoke(Vector3 muzzle,Vector3 dir,Vector3 carrierVel){
        try{
            // The cap is checked before spawning, so with two puffs per call the list can reach
            // 42.
            if(Puffs.Count>40)return;     // hard cap: automatic fire forms a plume, not thousands of puffs
            var mat=PuffMat();if(mat==null)return;
            // One puff is spawned when Perf.Lite is set, otherwise two, with the second placed
            // 0.12 further along dir.
            int n=Perf.Lite?1:2;
            for(int i=0;i<n;i++){
                var p=new Puff{
                    Pos=muzzle+dir*(0.08f+i*0.12f),
                    Vel=dir*UnityEngine.Random.Range(1.2f,2.4f)+carrierVel*0.85f+UnityEngine.Random.insideUnitSphere*0.25f+Vector3.up*0.25f,
                    Born=Time.time,Life=UnityEngine.Random.Range(0.9f,1.5f),
                    Size0=UnityEngine.Random.Range(0.12f,0.18f),Size1=UnityEngine.Random.Range(0.7f,1.05f),
                    Alpha=UnityEngine.Random.Range(0.35f,0.5f),Roll=UnityEngine.Random.Range(0f,360f)};
                p.Go=new GameObject("RadioStrike_GunSmoke");
                // Each puff has its own mesh because its vertex colours carry its individual fade.
                // The mesh is destroyed along with the puff.
                p.M=NvgFusion.Quad(false,1f,1f);p.Go.AddComponent<MeshFilter>().sharedMesh=p.M;
                var mr=p.Go.AddComponent<MeshRenderer>();mr.sharedMaterial=mat;mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;mr.receiveShadows=false;
                Puffs.Add(p);
            }
        }catch{}
    }

    public static void TickSmoke(){
        if(Puffs.Count==0)return;
        // Caps the step at 0.05 s so a frame hitch cannot fling puffs far.
        float t=Time.time,dt=Mathf.Min(Time.deltaTime,0.05f);
        var eye=Nvg.EyeTransform();var epos=eye!=null?eye.position:Vector3.zero;
        for(int i=Puffs.Count-1;i>=0;i--){
            var p=Puffs[i];float u=(t-p.Born)/p.Life;
            // Walking backward makes RemoveAt safe. A puff is dropped when it expires or when its
            // GameObject has been destroyed elsewhere.
            if(u>=1f||p.Go==null){try{if(p.Go!=null)UnityEngine.Object.Destroy(p.Go);if(p.M!=null)UnityEngine.Object.Destroy(p.M);}catch{}Puffs.RemoveAt(i);continue;}
            // Drag exp(-3.2·dt) leaves about 4% of the velocity after one second, while a small
            // upward push keeps the puffs rising.
            p.Vel*=Mathf.Exp(-3.2f*dt);p.Vel+=Vector3.up*(0.25f*dt);p.Pos+=p.Vel*dt;
            // Growth eases out: at u = 0.5 the size is already three quarters of the way from
            // Size0 to Size1.
            float s=Mathf.Lerp(p.Size0,p.Size1,1f-(1f-u)*(1f-u));
            // Fades in over the first 8% of life, then out quadratically: at u = 0.04 alpha is
            // half of Alpha, and at u = 0.5 it is a quarter.
            float a=p.Alpha*Mathf.Clamp01(u/0.08f)*(1f-u)*(1f-u);
            var col=new Color(0.78f,0.77f,0.75f,a);                    // alpha-blend: colour carries the fade
            p.M.colors=new Il2CppStructArray<Color>(new[]{col,col,col,col});
            var tr=p.Go.transform;tr.position=p.Pos;
            var to=epos-p.Pos;
            // Turns the puff toward the eye and spins it 40 degrees over its life.
            if(to.sqrMagnitude>0.0001f)tr.rotation=Quaternion.LookRotation(-to.normalized,Vector3.up)*Quaternion.Euler(0f,0f,p.Roll+u*40f);
            tr.localScale=new Vector3(s,s,s);
        }
    }

    public static void ClearSmoke(){
        foreach(var p in Puffs){try{if(p.Go!=null)UnityEngine.Object.Destroy(p.Go);if(p.M!=null)UnityEngine.Object.Destroy(p.M);}catch{}}
        Puffs.Clear();
    }

    static Shader FlashShader(){
        if(_searched)return _shader;
        _searched=true;
        // Tried in order, and the first found wins and counts as additive. The URP entry counts
        // too, because NewMat sets it up with additive blending.
        string[] names={"Legacy Shaders/Particles/Additive","Mobile/Particles/Additive","Particles/Additive",
            "Universal Render Pipeline/Particles/Unlit"};
        foreach(var nm in names){
            Shader s=null;
            try{s=Shader.Find(nm);}catch{}
            if(s==null)continue;
            _shader=s;_additive=true;
            Main.Log.Msg("Muzzle flash: additive shader '"+nm+"'");
            return s;
        }
        // Falls back to alpha blending. If this shader is also missing, the result is null and
        // Create returns null.
        _shader=Shader.Find("Sprites/Default");
        _additive=false;
        return _shader;
    }

    static Material NewMat(Texture2D tex){
        // Queue 3100 draws the flash after queue-3000 transparents and after the 3050 smoke.
        var m=new Material(_shader){name="RadioStrike_MuzzleFlash",hideFlags=HideFlags.DontUnloadUnusedAsset,
            mainTexture=tex,renderQueue=3100};
        // URP's Particles/Unlit reads _BaseMap rather than _MainTex, so point it at the same texture and set
        // it up as transparent alpha-additive, double-sided, without depth writes.
        if(_shader.name.StartsWith("Universal Render Pipeline/Particles")){
            try{
                m.SetTexture("_BaseMap",tex);
                m.SetFloat("_Surface",1f);m.SetFloat("_Blend",2f);
                // In Unity's BlendMode values, 5 is SrcAlpha and 1 is One, which gives additive
                // blending weighted by alpha.
                m.SetFloat("_SrcBlend",5f);m.SetFloat("_DstBlend",1f);
                // No depth writes, and culling off so both faces of the crossed quads show.
                m.SetFloat("_ZWrite",0f);m.SetFloat("_Cull",0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType","Transparent");
            }catch{}
        }
        return m;
    }

    // Smoke material: the alpha-blended unlit colour shader with the soft billow sprite
    // (its vertex colours carry the colour and fade).
    internal static Material PuffMat(){
        // Builds the material once. Returns null if Sprites/Default is missing, and Smoke then
        // spawns nothing.
        if(_puffMat!=null)return _puffMat;
        var sh=Shader.Find("Sprites/Default");if(sh==null)return null;
        var tex=RadioStrike.Smoke.Texture();
        var m=new Material(sh){name="RadioStrike_GunSmoke",hideFlags=HideFlags.DontUnloadUnusedAsset};
        m.mainTexture=tex!=null?tex:NvgFusion.GlowTex();m.color=Color.white;m.renderQueue=3050;
        _puffMat=m;return _puffMat;
    }

    /// <summary>
    /// Sets four colours, so it expects a four-vertex mesh.
    /// </summary>
    static void SetWhite(Mesh m){var w=Color.white;m.colors=new Il2CppStructArray<Color>(new[]{w,w,w,w});}

    // Two crossed quads running down +z from the muzzle, so the flame cone reads from any side
    // without having to face the camera.
    static Mesh Cross(){
        if(_cross!=null)return _cross;
        // One quad lies in the xz plane and one in the yz plane, both running z from 0 to 1, so
        // the cone's z scale is its length.
        var verts=new[]{new Vector3(-0.5f,0,0),new Vector3(0.5f,0,0),new Vector3(-0.5f,0,1),new Vector3(0.5f,0,1),
            new Vector3(0,-0.5f,0),new Vector3(0,0.5f,0),new Vector3(0,-0.5f,1),new Vector3(0,0.5f,1)};
        var uvs=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1),
            new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
        var cols=new Color[8];for(int i=0;i<8;i++)cols[i]=Color.white;
        var m=new Mesh();m.name="RadioStrike_FlashCone";
        m.vertices=new Il2CppStructArray<Vector3>(verts);m.uv=new Il2CppStructArray<Vector2>(uvs);
        m.colors=new Il2CppStructArray<Color>(cols);
        m.triangles=new Il2CppStructArray<int>(new[]{0,2,1,1,2,3,4,6,5,5,6,7});
        _cross=m;_cross.RecalculateBounds();_cross.hideFlags=HideFlags.DontUnloadUnusedAsset;
        return _cross;
    }

    // Blackbody ramp: orange-yellow into white-hot.
    static Color Fire(float h){
        var hot=new Color(1f,0.97f,0.88f);var mid=new Color(1f,0.78f,0.36f);var cool=new Color(1f,0.45f,0.12f);
        // h from 0 to 0.6 goes from cool to mid, and from 0.6 to 1 goes from mid to hot. For
        // example, h = 0.3 lands halfway between cool and mid.
        return h>0.6f?Color.Lerp(mid,hot,(h-0.6f)/0.4f):Color.Lerp(cool,mid,h/0.6f);
    }

    // Muzzle-burst sprite: a disc with short radial rays and a tiny hot core, star-shaped but not a star.
    static Texture2D StarTex(){
        if(_starTex!=null)return _starTex;
        // A fixed seed gives the same ray pattern on every run.
        int S=128;var r=new System.Random(7);
        int nr=5;var rayLen=new float[nr];var rayJitter=new float[nr];
        // Ray lengths run from 0.75 to 1.0 of the half-width. Each ray's angle is shifted by up to
        // ±0.175 of the spacing between rays.
        for(int i=0;i<nr;i++){rayLen[i]=0.75f+(float)r.NextDouble()*0.25f;rayJitter[i]=((float)r.NextDouble()-0.5f)*0.35f;}
        var px=new Color[S*S];
        for(int y=0;y<S;y++)for(int x=0;x<S;x++){
            // Maps the pixel centre to the range -1 to 1 on both axes.
            float fx=((x+0.5f)/S)*2f-1f,fy=((y+0.5f)/S)*2f-1f;
            float rr=Mathf.Sqrt(fx*fx+fy*fy),th=Mathf.Atan2(fy,fx);
            // A smoothstepped disc of radius 0.42.
            float disc=Mathf.Clamp01(1f-rr/0.42f);disc=disc*disc*(3f-2f*disc);
            float ray=0f;
            for(int i=0;i<nr;i++){
                float a=(i+rayJitter[i])/nr*Mathf.PI*2f;
                float d=Mathf.DeltaAngle(th*Mathf.Rad2Deg,a*Mathf.Rad2Deg)*Mathf.Deg2Rad;
                if(rr>=rayLen[i])continue;
                // The ray's angular half-width is 0.62 radians at the centre and narrows to zero
                // at its tip.
                float range=0.62f*Mathf.Pow(1f-rr/rayLen[i],0.8f);
                float m=Mathf.Clamp01(1f-Mathf.Abs(d)/range);
                ray=Mathf.Max(ray,Mathf.Pow(m,1.5f)*Mathf.Pow(Mathf.Clamp01(1f-rr/rayLen[i]),0.7f));
            }
            float core=Mathf.Clamp01(1f-rr)*0.5f;
            float alpha=Mathf.Clamp01(Mathf.Max(disc,ray*0.95f)+core*core);
            // Heat comes mostly from the disc, so the middle renders white-hot and the rays render
            // orange.
            var c=Fire(Mathf.Clamp01(disc*1.2f+ray*0.35f));
            px[y*S+x]=Premul(c,alpha);
        }
        _starTex=Make("RadioStrike_FlashStar",S,S,px);
        return _starTex;
    }

    // Flame cone sprite: a fan that widens along +y, bright at the root, cooling and fading with length,
    // with a slight flicker along its edges. Mapped onto the crossed quads running down the barrel.
    static Texture2D FlameTex(){
        if(_flameTex!=null)return _flameTex;
        int W=64,H=128;
        var flick=new float[H];
        // Two sines give each row a small, fixed edge wobble that grows along the flame through
        // flick[y]·t.
        for(int i=0;i<H;i++)flick[i]=0.05f*Mathf.Sin(i*0.21f+1.3f)+0.035f*Mathf.Sin(i*0.53f);
        var px=new Color[W*H];
        for(int y=0;y<H;y++){
            float t=(y+0.5f)/H;
            // The half-width rises and then falls along t through a sine lobe, tapers by up to
            // 45%, and adds the flicker.
            float half=0.9f*Mathf.Pow(Mathf.Sin(Mathf.Clamp01(t*1.05f+0.12f)*Mathf.PI),0.7f)*(1f-t*0.45f)+flick[y]*t;
            for(int x=0;x<W;x++){
                float fx=Mathf.Abs((x+0.5f)/W*2f-1f);
                float d=half>0f?Mathf.Clamp01(1f-fx/half):0f;
                // Alpha falls off toward the edges and toward the tip, and ramps in at the root
                // from 0.3.
                float a=Mathf.Pow(d,1.4f)*Mathf.Clamp01((1f-t)*1.8f)*Mathf.Clamp01(t*10f+0.3f);
                var c=Fire(Mathf.Clamp01(d*(1.15f-t)));
                px[y*W+x]=Premul(c,Mathf.Clamp01(a));
            }
        }
        _flameTex=Make("RadioStrike_FlashCone",W,H,px);
        return _flameTex;
    }

    static Color Premul(Color c,float a){
        // Premultiplies RGB by alpha only for additive shaders, so transparent texels add nothing
        // to the image.
        return _additive?new Color(c.r*a,c.g*a,c.b*a,a):new Color(c.r,c.g,c.b,a);
    }

    static Texture2D Make(string name,int w,int h,Color[] px){
        // Creates the texture with mipmaps in sRGB. Apply(true,false) regenerates the mipmaps and
        // leaves the pixels readable.
        var tex=new Texture2D(w,h,TextureFormat.RGBA32,true,false){name=name};
        tex.SetPixels(new Il2CppStructArray<Color>(px));tex.Apply(true,false);
        tex.wrapMode=TextureWrapMode.Clamp;tex.filterMode=FilterMode.Trilinear;
        tex.hideFlags=HideFlags.DontUnloadUnusedAsset;
        return tex;
    }
}
}
