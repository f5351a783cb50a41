// The host's part, as BepInEx does it: the preloader runs the patcher over each target file of
// the game folder, then the chainloader adds the plugin to a GameObject, whose Awake then runs.
using System;
using System.IO;
using Mono.Cecil;
using PelriZo;
using SEManAddStatusEffectPatch.Patcher;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string gameDir = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
        string outDir = args.Length > 1 ? args[1] : "patched";
        Directory.CreateDirectory(outDir);

        foreach (string fileName in Patcher.TargetDLLs)
        {
            using (var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Path.Combine(gameDir, fileName)))))
            {
                Patcher.Patch(assembly);
                assembly.Write(Path.Combine(outDir, fileName));
            }
        }

        new GameObject("BepInEx_Manager").AddComponent(typeof(MelteNoFixesPlugin));
    }
}
