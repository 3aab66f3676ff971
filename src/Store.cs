using System;
using System.IO;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>Save files: JsonUtility JSON under Application.persistentDataPath, or under OverridePath when it is set.</summary>
    public static class Store {
        public static string OverridePath;
        /// <summary>Why the last Write failed, as a sentence without its final period.</summary>
        public static string Error="";
        /// <summary>The full path of a save file; a name may hold sub-folders, and the folder it sits in is created.</summary>
        public static string PathFor(string name){string path=Path.Combine(string.IsNullOrEmpty(OverridePath)?Application.persistentDataPath:OverridePath,name);Directory.CreateDirectory(Path.GetDirectoryName(path));return path;}
        /// <summary>A missing or unreadable file reads as a new T, so callers always get an object.</summary>
        public static T Read<T>(string name) where T:new(){try{string path=PathFor(name);if(File.Exists(path))return JsonUtility.FromJson<T>(File.ReadAllText(path))??new T();}catch(Exception){}return new T();}
        /// <summary>Writes the object as JSON; returns false and sets Error when the file cannot be written.</summary>
        public static bool Write(string name,object value){try{File.WriteAllText(PathFor(name),JsonUtility.ToJson(value));return true;}catch(Exception e){Error="Could not save "+name+": "+e.Message.TrimEnd('.');return false;}}
    }

    /// <summary>Applies the display settings to the engine's quality settings.</summary>
    public static class RRDisplay {
        /// <summary>Soft shadows only with shadows; 4× anti-aliasing for smooth edges; forced anisotropic filtering for sharp surfaces; double LOD distance for distant detail; vSync every frame.</summary>
        public static void Apply(Settings s){QualitySettings.shadows=!s.shadows?ShadowQuality.Disable:s.softShadows?ShadowQuality.All:ShadowQuality.HardOnly;QualitySettings.antiAliasing=s.smoothEdges?4:0;QualitySettings.anisotropicFiltering=s.sharpSurfaces?AnisotropicFiltering.ForceEnable:AnisotropicFiltering.Disable;QualitySettings.lodBias=s.distantDetail?2:1;QualitySettings.vSyncCount=s.vsync?1:0;}
    }

    /// <summary>The vertical profile of the cockpit halo display.</summary>
    public static class RRHaloShape {
        /// <summary>Height above the car origin at across -1..1: an arch 0.93 high at the centre pillar falling by 0.16 to each end, smooth at the centre.</summary>
        public static float Height(float across)=>0.93f-0.16f*across*across;
    }
}
