using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
/// <summary>Paints the four drivers' head-and-shoulders portraits on a transparent background, one texture per look, and keeps them.</summary>
public class RRDriverPortraits:MonoBehaviour{
 /// <summary>Suit schemes 0..3, in the order of suitNames: Charcoal / Black, Purple / White, Blue / White, Red / Black.</summary>
 public static readonly Color[] Primary={new Color(.24f,.25f,.27f),new Color(.4f,.17f,.6f),new Color(.1f,.32f,.78f),new Color(.78f,.1f,.1f)};
 public static readonly Color[] Trim={new Color(.03f,.03f,.035f),new Color(.95f,.95f,.95f),new Color(.95f,.95f,.95f),new Color(.03f,.03f,.035f)};
 static readonly Color[] Skin={new Color(.93f,.76f,.62f),new Color(.56f,.37f,.25f),new Color(.87f,.68f,.54f),new Color(.4f,.27f,.19f)};
 static readonly Color[] Hair={new Color(.23f,.15f,.08f),new Color(.07f,.06f,.06f),new Color(.6f,.38f,.17f),new Color(.1f,.07f,.06f)};
 const int W=320,H=320;
 readonly Dictionary<string,Texture2D> cache=new Dictionary<string,Texture2D>();
 /// <summary>A generic driver: model 0..3 in suit scheme 0..3.</summary>
 public Texture2D Get(int model,int scheme){scheme=Mathf.Clamp(scheme,0,3);return Get(model,Primary[scheme],Trim[scheme]);}
 /// <summary>A profile's driver: the suit follows the car's body and accent when matched, else the custom colours, else the scheme.</summary>
 public Texture2D Get(Profile p){if(p.suitMatchesLivery&&p.livery!=null)return Get(p.portrait,p.livery.body,p.livery.accent);return p.customSuit?Get(p.portrait,p.suitBody,p.suitTrim):Get(p.portrait,p.outfitScheme);}
 /// <summary>The editor asks every frame with new slider colours, so the cache is dropped once it holds 48 looks.</summary>
 Texture2D Get(int model,Color suit,Color trim){model=Mathf.Clamp(model,0,3);string key=model+Key(suit)+Key(trim);
  if(cache.TryGetValue(key,out var t)&&t!=null)return t;
  if(cache.Count>=48){foreach(var old in cache.Values)if(old!=null)Destroy(old);cache.Clear();}
  return cache[key]=Paint(model,suit,trim);}
 static string Key(Color c){return "|"+Mathf.RoundToInt(c.r*255)+","+Mathf.RoundToInt(c.g*255)+","+Mathf.RoundToInt(c.b*255);}
 /// <summary>Shoulders in the suit with a trim collar and zip, neck, head with ears, eyes and brows, and short hair (models 0-1) or long hair (models 2-3); light falls from the upper left.</summary>
 static Texture2D Paint(int model,Color suit,Color trim){var px=new Color[W*H];Color skin=Skin[model],hair=Hair[model];bool longHair=model>=2;
  if(longHair)Ellipse(px,160,150,82,110,hair);
  Ellipse(px,160,-20,145,130,suit);
  Ellipse(px,160,108,44,18,trim);Box(px,154,0,12,100,trim);
  Box(px,136,100,48,50,skin*.85f);
  Ellipse(px,103,178,12,18,skin*.9f);Ellipse(px,217,178,12,18,skin*.9f);
  Ellipse(px,160,180,58,72,skin);
  if(longHair){Ellipse(px,160,232,64,36,hair);Box(px,98,160,14,80,hair);Box(px,208,160,14,80,hair);}
  else{Ellipse(px,160,236,60,30,hair);Box(px,101,200,10,36,hair);Box(px,209,200,10,36,hair);}
  Color eye=new Color(.08f,.07f,.07f);Ellipse(px,139,188,7,5,eye);Ellipse(px,181,188,7,5,eye);Box(px,129,199,20,4,hair);Box(px,171,199,20,4,hair);
  Box(px,146,142,28,4,skin*.6f);
  for(int y=0;y<H;y++)for(int x=0;x<W;x++){int i=y*W+x;if(px[i].a>0){float light=1.08f-.25f*((float)x/W)+.12f*((float)y/H);var c=px[i]*light;c.a=1;px[i]=c;}}
  var t=new Texture2D(W,H,TextureFormat.RGBA32,false);t.SetPixels(px);t.Apply();return t;}
 static void Ellipse(Color[] px,float cx,float cy,float rx,float ry,Color c){c.a=1;for(int y=Mathf.Max(0,(int)(cy-ry));y<Mathf.Min(H,cy+ry+1);y++)for(int x=Mathf.Max(0,(int)(cx-rx));x<Mathf.Min(W,cx+rx+1);x++){float u=(x-cx)/rx,v=(y-cy)/ry;if(u*u+v*v<=1)px[y*W+x]=c;}}
 static void Box(Color[] px,int x0,int y0,int w,int h,Color c){c.a=1;for(int y=y0;y<y0+h&&y<H;y++)for(int x=x0;x<x0+w&&x<W;x++)px[y*W+x]=c;}
}
}
