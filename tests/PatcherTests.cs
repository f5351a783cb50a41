using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Mono.Cecil;
using TypeAttributes = Mono.Cecil.TypeAttributes;
using SEManAddStatusEffectPatch.Patcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Patches the stand-in game's file as the host does, then loads the result on its own and uses
/// what the patcher added.
/// </summary>
public class PatcherTests
{
    /// <summary>
    /// Single() throws unless TargetDLLs has exactly one entry, and the file must sit beside the
    /// test binaries.
    /// </summary>
    private static readonly byte[] Patched = Patch(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, Patcher.TargetDLLs.Single()))).image;
    private static readonly Assembly Game = new AssemblyLoadContext("patched game").LoadFromStream(new MemoryStream(Patched));

    /// <summary>
    /// Restores the previous writer in finally even when the action throws, but then the exception
    /// propagates and the captured text is lost.
    /// </summary>
    internal static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }

    /// <summary>
    /// Returns the rewritten image together with whatever the patcher printed, so
    /// SecondRunAddsNothing can compare both the bytes and the output.
    /// </summary>
    private static (byte[] image, string printed) Patch(byte[] image)
    {
        using (var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(image)))
        {
            string printed = Capture(() => Patcher.Patch(assembly));
            var written = new MemoryStream();
            assembly.Write(written);
            return (written.ToArray(), printed);
        }
    }

    /// <summary>
    /// Names are runtime names, so nested types use "+" as in "ItemDrop+ItemData". The dynamic
    /// result lets calls bind to members that exist only in the patched copy.
    /// </summary>
    private static dynamic New(string typeName, params object[] args)
    {
        return Activator.CreateInstance(Game.GetType(typeName), args);
    }

    [Fact]
    public void TargetsOnlyTheGameAssembly()
    {
        Assert.Equal("assembly_valheim.dll", Assert.Single(Patcher.TargetDLLs));
    }

    [Fact]
    public void SEManBridgeForwardsToFiveParameterOverload()
    {
        dynamic seMan = New("SEMan");
        dynamic statusEffect = New("StatusEffect");
        Assert.Same(statusEffect, seMan.AddStatusEffect(statusEffect, true, 2, 1.5f));
        Assert.Same(statusEffect, seMan.m_statusEffects[0]);
    }

    [Fact]
    public void VersionGetsNetworkVersion()
    {
        FieldInfo field = Game.GetType("Version").GetField("m_networkVersion");
        Assert.True(field.IsPublic && field.IsStatic);
        Assert.Equal(typeof(uint), field.FieldType);
    }

    [Fact]
    public void EverybodyBecomesStaticField()
    {
        FieldInfo field = Game.GetType("ZRoutedRpc").GetField("Everybody");
        // IsLiteral false means the constant became a real static field, which still reads as 0.
        Assert.True(field.IsPublic && field.IsStatic && !field.IsLiteral);
        Assert.Equal(0L, field.GetValue(null));
    }

    [Fact]
    public void EveryProfileConstructorSetsStatsAndKnownCommands()
    {
        Type profileType = Game.GetType("PlayerProfile");
        Type statsType = profileType.GetNestedType("PlayerStats");
        foreach (ConstructorInfo constructor in profileType.GetConstructors())
        {
            // Each parameter is given null, which reflection turns into the default value for
            // value types.
            object profile = constructor.Invoke(new object[constructor.GetParameters().Length]);
            Assert.IsType(statsType, profileType.GetField("m_playerStats").GetValue(profile));
            Assert.IsType(statsType.GetField("m_knownCommands").FieldType, profileType.GetField("m_knownCommands").GetValue(profile));
        }
    }

    [Fact]
    public void InventoryBridgesAddAndPlaceItems()
    {
        dynamic inventory = New("Inventory", "chest");
        dynamic added = inventory.AddItem("Wood", 7, 1, 0, 0L, "", New("Vector2i", 2, 3), 0);
        Assert.Equal("Wood", (string)added.m_shared.m_name);
        Assert.Equal(7, (int)added.m_stack);
        Assert.Equal((2, 3), ((int)added.m_gridPos.x, (int)added.m_gridPos.y));

        dynamic placed = New("ItemDrop+ItemData");
        Assert.True(inventory.AddItem(placed, 4, 5, 6));
        Assert.Equal(4, (int)placed.m_stack);
        Assert.Equal((5, 6), ((int)placed.m_gridPos.x, (int)placed.m_gridPos.y));
    }

    [Fact]
    public void AvailablePiecesIsTheByCategoryList()
    {
        dynamic table = New("PieceTable");
        Assert.NotNull(table.m_availablePieces);
        // Same, not Equal: the new member must refer to the very same list object.
        Assert.Same(table.m_availablePiecesByCategory, table.m_availablePieces);
    }

    [Fact]
    public void SecondRunAddsNothing()
    {
        (byte[] again, string printed) = Patch(Patched);
        // Patching an already patched image must print nothing and write byte-identical output.
        Assert.Equal("", printed);
        Assert.Equal(Patched, again);
    }

    [Fact]
    public void MissingTypesSkipOnlyTheirOwnBlocks()
    {
        // A module built from scratch whose only type is an empty static Version class.
        var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("VersionOnly", new System.Version(1, 0)), "VersionOnly", ModuleKind.Dll);
        TypeDefinition version = new TypeDefinition("", "Version", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, assembly.MainModule.TypeSystem.Object);
        assembly.MainModule.Types.Add(version);

        string printed = Capture(() => Patcher.Patch(assembly));
        // Exactly one line is printed, so each block whose type is absent must stay silent and
        // must not throw.
        Assert.Equal("[SEManPatch] Successfully injected m_networkVersion field into Version class!", printed.Trim());
        Assert.Single(version.Fields, field => field.Name == "m_networkVersion");
    }
}
