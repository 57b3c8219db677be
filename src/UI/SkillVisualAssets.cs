/*
 * Loads sprites embedded in the assembly, caches them by name, and styles buttons with them. It
 * also draws procedural UI meshes: a vignette, a description banner, node shapes and a node ring.
 * Load reads the resource bytes and decodes them through a LoadImage delegate that is bound once
 * by reflection. BlurredBackground builds on Background, and ApplyButton and Icon build on Load.
 * Dispose destroys every cached texture and sprite and clears the blur failure flag, so later
 * calls rebuild them.
 */
using System.Collections.Generic; 
using System.IO; 
using System.Reflection; 
using BepInEx; 
using AlreLio.Skills;
using UnityEngine; 
using UnityEngine.UI; 
using Object = UnityEngine.Object;
namespace AlreLio.UI 
{
internal static class SkillVisualAssets 
{ 
    /// <summary>
    /// Keys are bare names without folder or extension, and the blurred background is stored here
    /// as well so that Dispose also frees it.
    /// </summary>
    private static readonly Dictionary<string,Sprite> Cache=new Dictionary<string,Sprite>(); 
    private static System.Func<Texture2D,byte[],bool,bool> _decode;
    /// <summary>
    /// Once set, the blurred background is no longer attempted and callers receive the plain
    /// background until Dispose resets this flag.
    /// </summary>
    private static bool _blurUnavailable;
    public static Sprite Menu{get{return Load("menu");}} public static Sprite SlotBackground{get{return Load("altar_button","UI");}} public static Sprite Background{get{return Load("altar_background","UI");}}
    public static Sprite BlurredBackground
    {
        get
        {
            Sprite cached;
            if(Cache.TryGetValue("altar_background_blurred",out cached))return cached;
            if(_blurUnavailable)return Background;
            RenderTexture previous=RenderTexture.active, small=null, large=null;
            Texture2D blurred=null;
            try
            {
                // The blur comes from resampling: the background is shrunk to 96x54 and then
                // scaled back up to 512x288 with bilinear filtering, which smears out the detail.
                small=RenderTexture.GetTemporary(96,54);
                large=RenderTexture.GetTemporary(512,288);
                small.filterMode=large.filterMode=FilterMode.Bilinear;
                Graphics.Blit(Background.texture,small);
                Graphics.Blit(small,large);
                // ReadPixels copies from the active render texture, so the large texture has to be
                // made active first; finally restores the previous one.
                RenderTexture.active=large;
                blurred=new Texture2D(512,288,TextureFormat.RGBA32,false)
                {
                    name="HESS_BlurredAltar",
                    filterMode=FilterMode.Bilinear,
                    wrapMode=TextureWrapMode.Clamp
                };
                blurred.ReadPixels(new Rect(0f,0f,512f,288f),0,0,false);
                // Passing true makes the texture non-readable once it is uploaded.
                blurred.Apply(false,true);
                Sprite sprite=Sprite.Create(blurred,new Rect(0f,0f,512f,288f),Vector2.one * 0.5f);
                Cache.Add("altar_background_blurred",sprite);
                return sprite;
            }
            catch
            {
                // Any failure in the try block, including a failure to load Background, discards
                // the partial texture and turns off later blur attempts.
                if(blurred!=null)Object.Destroy(blurred);
                _blurUnavailable=true;
                return Background;
            }
            finally
            {
                RenderTexture.active=previous;
                if(large!=null)RenderTexture.ReleaseTemporary(large);
                if(small!=null)RenderTexture.ReleaseTemporary(small);
            }
        }
    }
    public static void ApplyButton(Button button)
    {
        Image image=button.GetComponent<Image>();
        image.sprite=Load("altar_button","UI");
        image.type=Image.Type.Sliced;
        // A multiplier of 10 scales the sliced borders defined in Load when the button image is
        // drawn.
        image.pixelsPerUnitMultiplier=10f;
        image.color=Color.white;
        button.targetGraphic=image;
        button.transition=Selectable.Transition.ColorTint;
        // The highlighted and selected tints have components above 1, which is how they differ
        // from the dimmer normal color.
        button.colors=new ColorBlock{normalColor=new Color(.88f,.85f,.78f,1f),highlightedColor=new Color(1.18f,1.10f,.90f,1f),selectedColor=new Color(1.12f,1.04f,.86f,1f),pressedColor=new Color(.65f,.58f,.45f,1f),disabledColor=new Color(.38f,.38f,.38f,.65f),colorMultiplier=1f,fadeDuration=.12f};
    } 
    public static Sprite Icon(ActiveSkill skill)
    {
        string name;
        // Skills that have an index entry get a compact JPG icon. Otherwise a BaseClassSkill uses
        // its lowercased Kind as the PNG name, and any other skill falls back to "menu".
        if(ActiveSkillIconIndex.TryGetName(skill.Id,out name))return Load(name,"Skills.Active.IconsCompact","jpg");
        BaseClassSkill classSkill=skill as BaseClassSkill;
        return Load(classSkill!=null?classSkill.Kind.ToString().ToLowerInvariant():"menu");
    }
    /// <summary>
    /// The resource path is "AlreLio.Assets.&lt;folder&gt;.&lt;name&gt;.&lt;extension&gt;", and a
    /// missing resource throws. The read loop runs until the buffer is full, because a single Read
    /// may return fewer bytes. The decode delegate is bound only on the first call.
    /// </summary>
    private static Sprite Load(string name,string folder="Skills",string extension="png")
    { Sprite cached;if(Cache.TryGetValue(name,out cached))return cached; string resource="AlreLio.Assets."+folder+"."+name+"."+extension; using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)??throw new System.InvalidOperationException("Missing embedded UI asset: "+name)){ byte[] data=new byte[(int)stream.Length]; int offset=0, read; while(offset<data.Length&&(read=stream.Read(data,offset,data.Length-offset))>0)offset+=read; if(_decode==null){System.Type type=System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",true);MethodInfo method=type.GetMethod("LoadImage",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)},null)??throw new System.MissingMethodException(type.FullName,"LoadImage");_decode=(System.Func<Texture2D,byte[],bool,bool>)System.Delegate.CreateDelegate(typeof(System.Func<Texture2D,byte[],bool,bool>),method);}
        // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the image it
        // decodes. The true argument makes the texture non-readable once decoded.
        var texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name="HESS_"+name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp}; if(!_decode(texture,data,true))
        {
            Object.Destroy(texture); throw new System.InvalidOperationException("Invalid icon: "+name);
        }
        // For altar_button, the sprite keeps the middle 68% of the height, starting 16% up from
        // the bottom, and sets borders at 11% of that crop for nine-slicing.
        Sprite sprite; if(name=="altar_button"){Rect source=new Rect(0,texture.height*.16f,texture.width,texture.height*.68f);sprite=Sprite.Create(texture,source,new Vector2(.5f,.5f),100f,0,SpriteMeshType.FullRect,new Vector4(source.width*.11f,source.height*.11f,source.width*.11f,source.height*.11f));}else sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100f); Cache.Add(name,sprite);return sprite; }}
    /// <summary>
    /// The decode delegate survives Dispose, so it is not bound again.
    /// </summary>
    public static void Dispose(){foreach(Sprite sprite in Cache.Values){Object.Destroy(sprite.texture);Object.Destroy(sprite);}Cache.Clear();_blurUnavailable=false;}
}
/// <summary>
/// Covers the rect with a 9x9 grid of black vertices whose alpha rises with distance from the
/// centre.
/// </summary>
public sealed class TreeVignetteGraphic:MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r=rectTransform.rect;
        const int cols=8,rows=8;
        for(int y=0;y<=rows;y++)for(int x=0;x<=cols;x++)
        {
            float u=x/(float)cols,v=y/(float)rows;
            float dx=(u-.5f)*2f,dy=(v-.5f)*2f;
            // Distance is divided by 1.2, so an edge midpoint gets dist 0.83 and alpha about 0.52,
            // while the corners clamp to 1 and reach alpha 0.72.
            float dist=Mathf.Clamp01(Mathf.Sqrt(dx*dx+dy*dy)/1.2f);
            Color c=Color.black;c.a=Mathf.Lerp(.08f,.72f,dist*dist);
            mesh.AddVert(new Vector3(Mathf.Lerp(r.xMin,r.xMax,u),Mathf.Lerp(r.yMin,r.yMax,v)),c,new Vector2(u,v));
        }
        for(int y=0;y<rows;y++)for(int x=0;x<cols;x++)
        {
            // Rows hold cols+1 vertices, so the vertex above i is i+cols+1, and each cell is split
            // into two triangles.
            int i=y*(cols+1)+x;
            mesh.AddTriangle(i,i+cols+1,i+1);
            mesh.AddTriangle(i+1,i+cols+1,i+cols+2);
        }
    }
}
public sealed class TreeDescriptionBannerGraphic:MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect r=rectTransform.rect;
        AddQuad(mesh,new Vector2(r.xMin,r.yMin),new Vector2(r.xMax,r.yMax),new Color(.055f,.050f,.045f,.92f));
        Color line=new Color(.62f,.43f,.22f,.9f);
        AddQuad(mesh,new Vector2(r.xMin+8f,r.yMax-3f),new Vector2(r.xMax-8f,r.yMax-1f),line);
        AddQuad(mesh,new Vector2(r.xMin+8f,r.yMin+1f),new Vector2(r.xMax-8f,r.yMin+3f),line);
        Color diamond=new Color(.82f,.62f,.30f,1f);
        Vector2[] corners={new Vector2(r.xMin+15f,r.yMin+15f),new Vector2(r.xMax-15f,r.yMin+15f),new Vector2(r.xMin+15f,r.yMax-15f),new Vector2(r.xMax-15f,r.yMax-15f)};
        foreach(Vector2 corner in corners)AddQuad(mesh,corner-Vector2.one*2f,corner+Vector2.one*2f,diamond);
    }
    private static void AddQuad(VertexHelper mesh,Vector2 min,Vector2 max,Color fill)
    {
        // Indices are taken from the current vertex count, so each quad's triangles refer only to
        // its own four vertices.
        int i=mesh.currentVertCount;
        mesh.AddVert(new Vector3(min.x,min.y),fill,Vector2.zero);
        mesh.AddVert(new Vector3(min.x,max.y),fill,Vector2.zero);
        mesh.AddVert(new Vector3(max.x,max.y),fill,Vector2.zero);
        mesh.AddVert(new Vector3(max.x,min.y),fill,Vector2.zero);
        mesh.AddTriangle(i,i+1,i+2);
        mesh.AddTriangle(i,i+2,i+3);
    }
}
public sealed class TreeNodeGraphic:MaskableGraphic
{
    public AlreLio.Tree.TreeNodeKind Kind;
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        // Passive nodes are drawn as hexagons and all other kinds as four-sided shapes, with a
        // radius of 46% of the smaller side.
        mesh.Clear();int sides=Kind==AlreLio.Tree.TreeNodeKind.Passive?6:4;float radius=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height)*.46f;
        mesh.AddVert(Vector3.zero,color,Vector2.zero);
        // Corners start at the top (angle pi/2) and are darkened to 75% of the centre color, which
        // shades the fan toward its edge.
        for(int i=0;i<sides;i++){float angle=Mathf.PI/2f+i*Mathf.PI*2f/sides;Color c=color;c.r*=.75f;c.g*=.75f;c.b*=.75f;mesh.AddVert(new Vector3(Mathf.Cos(angle)*radius,Mathf.Sin(angle)*radius),c,Vector2.zero);}
        for(int i=0;i<sides;i++)mesh.AddTriangle(0,i+1,((i+1)%sides)+1);
    }
}
public sealed class TreeNodeRingGraphic:MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        const int steps=48;
        // The ring is 1.4 units thick at 48% of the smaller side, and its 49 vertex pairs repeat
        // the first angle at the end so the ring closes.
        float outer=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height)*.48f,inner=outer-1.4f;
        for(int i=0;i<=steps;i++)
        {
            float angle=i*Mathf.PI*2f/steps; Vector3 direction=new Vector3(Mathf.Cos(angle),Mathf.Sin(angle),0);
            mesh.AddVert(direction*outer,color,Vector2.zero);mesh.AddVert(direction*inner,color,Vector2.zero);
            // Each new pair at b and b+1 is joined to the previous pair at b-2 and b-1 by two
            // triangles.
            if(i>0){int b=i*2;mesh.AddTriangle(b-2,b,b-1);mesh.AddTriangle(b,b+1,b-1);}
        }
    }
}
}
