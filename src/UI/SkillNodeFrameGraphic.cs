/*
 * Renders a skill-tree node frame as a mesh built in code instead of a sprite: a diamond for
 * Passive nodes, a seven-sided badge for other non-Active kinds, and a square with a double border
 * and corner brackets for Active nodes. The Graphic color carries the state colour. The setters
 * change flags and mark the vertices dirty, so Unity calls OnPopulateMesh again to rebuild the
 * geometry. All sizes derive from half the smaller side of the rect.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text;
using System.Reflection; using System.IO; using BepInEx; using BepInEx.Configuration; using BepInEx.Bootstrap; using
Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using
UnityEngine; using UnityEngine.UI; using AssetBundle=UnityEngine.AssetBundle; using
UnityEngine.SceneManagement; using HarmonyLib; using AlreLio.Skills; using
AlreLio.Tree; using AlreLio.Runtime;
using AlreLio.Compatibility;

namespace AlreLio.UI {
 public sealed class SkillNodeFrameGraphic : MaskableGraphic {
  public TreeNodeKind Kind; public bool Selected; public bool Hovered; public bool Learned;
  /// <summary>
  /// Stores the state colour in Graphic.color and marks the mesh for rebuild.
  /// </summary>
  public void SetState(Color stateColor,bool learned,bool selected){color=stateColor;Learned=learned;Selected=selected;SetVerticesDirty();}
  public void SetHovered(bool hovered){Hovered=hovered;SetVerticesDirty();}
  /// <summary>
  /// r is half the smaller side. For example, an 80×60 rect gives r = 30.
  /// </summary>
  protected override void OnPopulateMesh(VertexHelper mesh){ mesh.Clear(); float r=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height)*.5f;
   var outer=new Color(.1f,.11f,.12f,.98f); var inner=new Color(.2f,.2f,.19f,.98f); var stateColor=this.color;
   // Selected or hovered nodes draw their state colour fully opaque.
   if(Selected||Hovered)stateColor.a=1f;
   // A faint halo at 0.99r is added first, so everything after it draws on top.
   if(Hovered){var hover=stateColor;hover.a=.18f;AddPolygon(mesh,Polygon(Kind,r*.99f),hover);}
   if(Kind==TreeNodeKind.Active){ // Active square node: distinct shape and framed border.
    AddQuad(mesh,new Vector2(-r*.88f,-r*.88f),new Vector2(r*.88f,r*.88f),outer);
    var darkFrame=new Color(.24f,.21f,.16f,1f);AddRectRing(mesh,r*.88f,5f,darkFrame);
    // The inner ring grows from 2.2 to 3.2 units thick when the node is learned, selected or
    // hovered.
    AddRectRing(mesh,r*.73f,Learned||Selected||Hovered?3.2f:2.2f,stateColor);
    float corner=r*.16f,cornerDistance=r*.94f; // Four bold corner brackets make the Active state unmistakable.
    AddQuad(mesh,new Vector2(-cornerDistance,cornerDistance-corner),new Vector2(-cornerDistance+corner,cornerDistance),stateColor);
    AddQuad(mesh,new Vector2(cornerDistance-corner,cornerDistance-corner),new Vector2(cornerDistance,cornerDistance),stateColor);
    AddQuad(mesh,new Vector2(-cornerDistance,-cornerDistance),new Vector2(-cornerDistance+corner,-cornerDistance+corner),stateColor);
    AddQuad(mesh,new Vector2(cornerDistance-corner,-cornerDistance),new Vector2(cornerDistance,-cornerDistance+corner),stateColor);
    return; }
   // inset is the inner edge of the coloured ring: 0.6r for Passive nodes and 0.65r for others.
   var poly = Polygon(Kind,r*.88f); var inset = Polygon(Kind,r*(Kind==TreeNodeKind.Passive?.6f:.65f));
   AddPolygon(mesh,poly,Kind==TreeNodeKind.Passive?inner:outer); AddPolygonRing(mesh,poly,inset,stateColor); }
  /// <summary>
  /// Both radii produce the same vertex count for a kind, so AddPolygonRing can pair outer and
  /// inner points by index.
  /// </summary>
  static Vector2[] Polygon(TreeNodeKind kind,float r){ return kind==TreeNodeKind.Passive ? new[]{new Vector2(0,r),new Vector2(r,0),new Vector2(0,-r),new Vector2(-r,0)} : new[]{new Vector2(-r*.58f,r),new Vector2(r*.58f,r),new Vector2(r,r*.48f),new Vector2(r*.83f,-r*.45f),new Vector2(0,-r),new Vector2(-r*.83f,-r*.45f),new Vector2(-r,r*.48f)}; }
  /// <summary>
  /// Fan triangulation from a centre vertex. (i+1) % n closes the last edge back to the first
  /// point.
  /// </summary>
  static void AddPolygon(VertexHelper m,Vector2[] p,Color c){ int start=m.currentVertCount; m.AddVert(Vector3.zero,c,Vector2.zero); foreach(var v in p)m.AddVert(v,c,Vector2.zero); for(int i=0;i<p.Length;i++)m.AddTriangle(start,start+i+1,start+((i+1)%p.Length)+1); }
  /// <summary>
  /// Two triangles per edge span the band between matching outer and inner points. Both arrays must
  /// have equal length.
  /// </summary>
  static void AddPolygonRing(VertexHelper m,Vector2[] outer,Vector2[] inner,Color c){ int start=m.currentVertCount; for(int i=0;i<outer.Length;i++){m.AddVert(outer[i],c,Vector2.zero);m.AddVert(inner[i],c,Vector2.zero);} for(int i=0;i<outer.Length;i++){int next=(i+1)%outer.Length;m.AddTriangle(start+i*2,start+next*2,start+i*2+1);m.AddTriangle(start+next*2,start+next*2+1,start+i*2+1);} }
  /// <summary>
  /// Four strips of thickness t just inside a square of half-size h. The strips overlap at the
  /// corners.
  /// </summary>
  static void AddRectRing(VertexHelper m,float h,float t,Color c){AddQuad(m,new Vector2(-h,h-t),new Vector2(h,h),c);AddQuad(m,new Vector2(-h,-h),new Vector2(h,-h+t),c);AddQuad(m,new Vector2(-h,-h),new Vector2(-h+t,h),c);AddQuad(m,new Vector2(h-t,-h),new Vector2(h,h),c);}
  /// <summary>
  /// Axis-aligned quad from two opposite corners a and b, split into two triangles.
  /// </summary>
  static void AddQuad(VertexHelper m,Vector2 a,Vector2 b,Color c){int start=m.currentVertCount;m.AddVert(new Vector3(a.x,a.y),c,Vector2.zero);m.AddVert(new Vector3(a.x,b.y),c,Vector2.zero);m.AddVert(new Vector3(b.x,b.y),c,Vector2.zero);m.AddVert(new Vector3(b.x,a.y),c,Vector2.zero);m.AddTriangle(start,start+1,start+2);m.AddTriangle(start,start+2,start+3);}
 }
}
