using UnityEngine;

namespace ZenneVik.RogueRacing
{
/// <summary>The driver editor's car preview: a Formula car on its own stage far below the world, filmed into a texture by a camera that renders only when the livery changes.</summary>
public class RRCarPortrait:MonoBehaviour{
 RenderTexture target;Camera lens;FormulaLivery car;string shown;
 /// <summary>The preview of the livery; the key of colours and pattern decides whether the car is painted and filmed again.</summary>
 public Texture Get(Livery l){if(target==null)Build();string key=l.pattern+"|"+l.body+l.wings+l.accent+l.trim;if(key==shown)return target;shown=key;
  if(car!=null){car.bodyColor=l.body;car.wingColor=l.wings;car.accentColor=l.accent;car.trimColor=l.trim;car.pattern=l.pattern;car.Apply();}
  lens.Render();return target;}
 /// <summary>The stage sits at y -5000 so the race and showroom cameras never see it; the 1160x395 target matches the editor's slot.</summary>
 void Build(){var stage=new GameObject("Car portrait stage").transform;stage.SetParent(transform,false);stage.position=new Vector3(0,-5000,0);
  var prefab=Resources.Load<GameObject>("Car/RogueFormula");if(prefab!=null)car=Instantiate(prefab,stage).GetComponent<FormulaLivery>();
  target=new RenderTexture(1160,395,24){antiAliasing=4};lens=new GameObject("Car portrait camera").AddComponent<Camera>();lens.transform.SetParent(stage,false);lens.enabled=false;
  lens.transform.localPosition=new Vector3(-4.6f,1.9f,5.4f);lens.transform.LookAt(stage.position+Vector3.up*.45f);lens.fieldOfView=22;lens.clearFlags=CameraClearFlags.SolidColor;lens.backgroundColor=new Color(.04f,.06f,.08f,0);lens.targetTexture=target;}
 void OnDestroy(){if(target!=null)target.Release();}
}
}
