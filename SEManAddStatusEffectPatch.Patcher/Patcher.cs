/*
 * Rewrites the game assembly in place with Mono.Cecil, adding members that callers expect but the
 * loaded module may lack. Patch looks up six types by name (SEMan, Version, ZRoutedRpc,
 * PlayerProfile, Inventory and PieceTable) and skips any step whose type is not found. Each step
 * first checks whether its member already exists and then leaves that member alone. A missing
 * overload becomes a bridge method that forwards to a longer existing overload, passing zero for
 * the extra arguments. A missing field is added, and for PlayerProfile and PieceTable code that
 * fills it is inserted into existing constructors; ZRoutedRpc.Everybody also loses its constant
 * status.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace SEManAddStatusEffectPatch.Patcher
{
    public static class Patcher
    {
        /// <summary>
        /// Names the single assembly that Patch expects to receive.
        /// </summary>
        public static IEnumerable<string> TargetDLLs => new[] { "assembly_valheim.dll" };

        /// <summary>
        /// Runs the steps in a fixed order, each guarded by a GetType lookup with a bare name,
        /// which finds only top-level types in the global namespace. Steps do not depend on each
        /// other, except inside PlayerProfile, where the lookup results feed the later field and
        /// constructor work.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly)
        {
            // Target = SEMan class
            var seManType = assembly.MainModule.GetType("SEMan");
            if (seManType != null)
            {
                // The bridge's return type and first parameter type come from this lookup, while
                // the other three parameter types are the module's own bool, int and float.
                var statusEffectType = assembly.MainModule.GetType("StatusEffect");
                var boolType = assembly.MainModule.TypeSystem.Boolean;
                var intType = assembly.MainModule.TypeSystem.Int32;
                var floatType = assembly.MainModule.TypeSystem.Single;

                bool hasParams4 = false;
                MethodDefinition params5Method = null;

                // Overloads are matched only by parameter count and the simple name of the first
                // parameter's type, so if several five-parameter overloads match, the last one
                // scanned is kept.
                foreach (var method in seManType.Methods)
                {
                    if (method.Name == "AddStatusEffect")
                    {
                        // Check if 4-parameter overload exists
                        if (method.Parameters.Count == 4 && method.Parameters[0].ParameterType.Name == "StatusEffect")
                        {
                            hasParams4 = true;
                        }
                        // Check if 5-parameter overload exists
                        if (method.Parameters.Count == 5 && method.Parameters[0].ParameterType.Name == "StatusEffect")
                        {
                            params5Method = method;
                        }
                    }
                }

                // The bridge is added only when the four-parameter form is absent and a
                // five-parameter target exists, so a module that already has the four-parameter
                // form gets nothing new.
                if (!hasParams4 && params5Method != null)
                {
                    // Create a new 4-parameter overload: public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel)
                    var newAddMethod = new MethodDefinition(
                        "AddStatusEffect",
                        MethodAttributes.Public | MethodAttributes.HideBySig,
                        statusEffectType
                    );

                    var paramStatusEffect = new ParameterDefinition("statusEffect", ParameterAttributes.None, statusEffectType);
                    var paramResetTime = new ParameterDefinition("resetTime", ParameterAttributes.None, boolType);
                    var paramItemLevel = new ParameterDefinition("itemLevel", ParameterAttributes.None, intType);
                    var paramSkillLevel = new ParameterDefinition("skillLevel", ParameterAttributes.None, floatType);

                    newAddMethod.Parameters.Add(paramStatusEffect);
                    newAddMethod.Parameters.Add(paramResetTime);
                    newAddMethod.Parameters.Add(paramItemLevel);
                    newAddMethod.Parameters.Add(paramSkillLevel);

                    // IL Body: return this.AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel, 0);
                    var il = newAddMethod.Body.GetILProcessor();
                    // Ldarg with a ParameterDefinition lets Cecil resolve the argument index. For
                    // an instance method index 0 is this, so the four parameters load as indexes 1
                    // to 4, in the callee's parameter order.
                    il.Emit(OpCodes.Ldarg_0); // this
                    il.Emit(OpCodes.Ldarg, paramStatusEffect);
                    il.Emit(OpCodes.Ldarg, paramResetTime);
                    il.Emit(OpCodes.Ldarg, paramItemLevel);
                    il.Emit(OpCodes.Ldarg, paramSkillLevel);
                    // Supplies the fifth argument as the 32-bit constant 0.
                    il.Emit(OpCodes.Ldc_I4_0);
                    // Callvirt throws on a null this before the callee runs, and whatever the
                    // callee returns stays on the stack for Ret to return unchanged.
                    il.Emit(OpCodes.Callvirt, params5Method); // 5-arg overload
                    il.Emit(OpCodes.Ret);

                    // The method is added only after its body is complete, and its attributes make
                    // it a plain public instance method, not virtual.
                    seManType.Methods.Add(newAddMethod);
                    // Progress is reported on standard output, and only by steps that actually
                    // change the module.
                    System.Console.WriteLine("[SEManPatch] Successfully injected 4-param AddStatusEffect bridge into SEMan!");
                }
            }

            // Target = Version class
            var versionType = assembly.MainModule.GetType("Version");
            if (versionType != null)
            {
                bool hasNetworkVersion = false;
                // Only the field name is compared, so a field with this name counts as present
                // whatever its type or whether it is static.
                foreach (var field in versionType.Fields)
                {
                    if (field.Name == "m_networkVersion")
                    {
                        hasNetworkVersion = true;
                        break;
                    }
                }

                if (!hasNetworkVersion)
                {
                    // The new static field gets no initializer here, so until something assigns
                    // it, reads return the uint default of 0.
                    var netVersionField = new FieldDefinition(
                        "m_networkVersion",
                        FieldAttributes.Public | FieldAttributes.Static,
                        assembly.MainModule.TypeSystem.UInt32
                    );
                    versionType.Fields.Add(netVersionField);
                    System.Console.WriteLine("[SEManPatch] Successfully injected m_networkVersion field into Version class!");
                }
            }

            // Target = ZRoutedRpc class
            var zrpcType = assembly.MainModule.GetType("ZRoutedRpc");
            if (zrpcType != null)
            {
                // Only the first field named Everybody is examined, and the break happens whether
                // or not that field was changed.
                foreach (var field in zrpcType.Fields)
                {
                    if (field.Name == "Everybody")
                    {
                        if (field.IsLiteral)
                        {
                            // Assigning the whole attribute set replaces every earlier flag,
                            // including Literal and HasDefault. This turns the constant into an
                            // ordinary public static field that is read with ldsfld instead of
                            // being inlined.
                            field.Attributes = FieldAttributes.Public | FieldAttributes.Static;
                            System.Console.WriteLine("[SEManPatch] Successfully un-const'd ZRoutedRpc.Everybody to public static field!");
                        }
                        break;
                    }
                }
            }

            // Target = PlayerProfile class
            var playerProfileType = assembly.MainModule.GetType("PlayerProfile");
            if (playerProfileType != null)
            {
                // Find PlayerStats class type and its m_knownCommands field
                TypeDefinition playerStatsType = null;
                FieldDefinition statsKnownCommandsField = null;
                // Only the first nested type named PlayerStats is used. Its m_knownCommands field,
                // if present, supplies the type for the m_knownCommands field injected below.
                foreach (var nestedType in playerProfileType.NestedTypes)
                {
                    if (nestedType.Name == "PlayerStats")
                    {
                        playerStatsType = nestedType;
                        // If PlayerStats has no m_knownCommands, statsKnownCommandsField stays
                        // null; the m_knownCommands step below is then skipped, but the
                        // m_playerStats step still runs.
                        foreach (var field in nestedType.Fields)
                        {
                            if (field.Name == "m_knownCommands")
                            {
                                statsKnownCommandsField = field;
                            }
                        }
                        break;
                    }
                }

                // Inject m_playerStats field
                FieldDefinition playerStatsField = null;
                // Both stay null unless set below, and the constructor injection later needs both
                // the field and the constructor to be non-null.
                MethodDefinition playerStatsCtor = null;
                if (playerStatsType != null)
                {
                    bool hasPlayerStatsField = false;
                    foreach (var field in playerProfileType.Fields)
                    {
                        // An existing field counts only when both its name and its full type name
                        // match PlayerStats.
                        if (field.Name == "m_playerStats" && field.FieldType.FullName == playerStatsType.FullName)
                        {
                            hasPlayerStatsField = true;
                            playerStatsField = field;
                            break;
                        }
                    }

                    if (!hasPlayerStatsField)
                    {
                        playerStatsField = new FieldDefinition(
                            "m_playerStats",
                            FieldAttributes.Public,
                            playerStatsType
                        );
                        playerProfileType.Fields.Add(playerStatsField);
                        System.Console.WriteLine("[SEManPatch] Successfully injected scalar m_playerStats field into PlayerProfile!");

                        // The parameterless instance constructor is looked up only when the field
                        // is newly added. If the field already existed, or no such constructor
                        // exists, playerStatsCtor stays null and no initialization is inserted for
                        // m_playerStats.
                        foreach (var method in playerStatsType.Methods)
                        {
                            if (method.IsConstructor && !method.IsStatic && method.Parameters.Count == 0)
                            {
                                playerStatsCtor = method;
                                break;
                            }
                        }
                    }
                }

                // Inject m_knownCommands field with the type used by PlayerStats
                FieldDefinition knownCommandsField = null;
                MethodReference listCtor = null;
                if (statsKnownCommandsField != null)
                {
                    bool hasKnownCommandsField = false;
                    // Unlike the m_playerStats check, only the name is compared here.
                    foreach (var field in playerProfileType.Fields)
                    {
                        if (field.Name == "m_knownCommands")
                        {
                            hasKnownCommandsField = true;
                            knownCommandsField = field;
                            break;
                        }
                    }

                    if (!hasKnownCommandsField)
                    {
                        // Reusing the PlayerStats field's type reference gives both fields the
                        // same declared type, generic arguments included.
                        var listType = statsKnownCommandsField.FieldType;
                        knownCommandsField = new FieldDefinition(
                            "m_knownCommands",
                            FieldAttributes.Public,
                            listType
                        );
                        playerProfileType.Fields.Add(knownCommandsField);
                        System.Console.WriteLine("[SEManPatch] Successfully injected m_knownCommands field into PlayerProfile!");

                        // References a parameterless instance constructor on that field type, with
                        // HasThis set so Newobj treats it as an instance constructor. It is built
                        // only when the field is newly added, so an existing m_knownCommands field
                        // is never initialized by this code.
                        listCtor = new MethodReference(".ctor", assembly.MainModule.TypeSystem.Void, listType)
                        {
                            HasThis = true
                        };
                    }
                }

                // Inject initialization of fields inside instance constructors
                foreach (var ctor in playerProfileType.Methods)
                {
                    // Each instance constructor with a non-empty body receives the stores; static
                    // constructors and constructors without a body are skipped.
                    if (ctor.IsConstructor && !ctor.IsStatic && ctor.HasBody)
                    {
                        if (ctor.Body.Instructions.Count > 0)
                        {
                            var il = ctor.Body.GetILProcessor();
                            // The original first instruction is captured once, and each
                            // InsertBefore places code just ahead of it. The inserted instructions
                            // therefore run in the order written: this.m_playerStats = new
                            // PlayerStats(), then this.m_knownCommands = new list, both before any
                            // original constructor code.
                            var firstInstruction = ctor.Body.Instructions[0];

                            if (playerStatsField != null && playerStatsCtor != null)
                            {
                                // Ldarg_0 pushes the target object and Newobj pushes the new
                                // instance above it. Stfld then consumes both, leaving the stack
                                // empty for the original code that follows.
                                il.InsertBefore(firstInstruction, il.Create(OpCodes.Ldarg_0));
                                il.InsertBefore(firstInstruction, il.Create(OpCodes.Newobj, playerStatsCtor));
                                il.InsertBefore(firstInstruction, il.Create(OpCodes.Stfld, playerStatsField));
                            }

                            if (knownCommandsField != null && listCtor != null)
                            {
                                il.InsertBefore(firstInstruction, il.Create(OpCodes.Ldarg_0));
                                il.InsertBefore(firstInstruction, il.Create(OpCodes.Newobj, listCtor));
                                il.InsertBefore(firstInstruction, il.Create(OpCodes.Stfld, knownCommandsField));
                            }
                        }
                    }
                }
            }

            // Target = Inventory
            var inventoryType = assembly.MainModule.GetType("Inventory");
            if (inventoryType != null)
            {
                bool hasParams8 = false;
                MethodDefinition params10Method = null;

                // Overloads are matched by parameter count and by the seventh parameter (index 6)
                // having the simple type name Vector2i; a later matching ten-parameter overload
                // replaces an earlier one.
                foreach (var method in inventoryType.Methods)
                {
                    if (method.Name == "AddItem")
                    {
                        // Check 8-parameter overload with Vector2i as 7th parameter
                        if (method.Parameters.Count == 8 && method.Parameters[6].ParameterType.Name == "Vector2i")
                        {
                            hasParams8 = true;
                        }
                        // Check 10-parameter overload with Vector2i as 7th parameter
                        if (method.Parameters.Count == 10 && method.Parameters[6].ParameterType.Name == "Vector2i")
                        {
                            params10Method = method;
                        }
                    }
                }

                // As with SEMan, the bridge is created only when the short form is absent and the
                // long form exists.
                if (!hasParams8 && params10Method != null)
                {
                    // Create a new 8-parameter overload with the same return type
                    var newAddMethod8 = new MethodDefinition(
                        "AddItem",
                        MethodAttributes.Public | MethodAttributes.HideBySig,
                        params10Method.ReturnType
                    );

                    // Copy first 8 parameters from params10Method
                    for (int i = 0; i < 8; i++)
                    {
                        // Only each parameter's name and type are copied; the original parameter
                        // flags and default values are not carried over.
                        var param10 = params10Method.Parameters[i];
                        newAddMethod8.Parameters.Add(new ParameterDefinition(param10.Name, ParameterAttributes.None, param10.ParameterType));
                    }

                    // IL Body: forward the 8 arguments plus two zero values to the 10-arg overload
                    var il = newAddMethod8.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldarg_0); // this
                    for (int i = 0; i < 8; i++)
                    {
                        il.Emit(OpCodes.Ldarg, newAddMethod8.Parameters[i]);
                    }
                    // Arguments nine and ten are both the 32-bit constant 0, so a call AddItem(a1,
                    // …, a8) becomes AddItem(a1, …, a8, 0, 0) on the ten-parameter overload.
                    il.Emit(OpCodes.Ldc_I4_0);
                    il.Emit(OpCodes.Ldc_I4_0);
                    il.Emit(OpCodes.Callvirt, params10Method); // 10-arg overload
                    il.Emit(OpCodes.Ret);

                    inventoryType.Methods.Add(newAddMethod8);
                    System.Console.WriteLine("[SEManPatch] Successfully injected 8-param AddItem bridge into Inventory!");
                }

                // Now inject the 4-parameter overload:
                // public bool AddItem(ItemData item, int amount, int x, int y) calling AddItem(item, amount, x, y, false);
                bool hasParams4 = false;
                MethodDefinition params5Method = null;

                // This second scan also sees the eight-parameter bridge if it was just added, but
                // with eight parameters that bridge cannot pass the four- or five-parameter tests.
                foreach (var method in inventoryType.Methods)
                {
                    if (method.Name == "AddItem")
                    {
                        // Check 4-parameter overload: (ItemData item, Int32 amount, Int32 x, Int32 y)
                        if (method.Parameters.Count == 4 && method.Parameters[0].ParameterType.Name == "ItemData")
                        {
                            hasParams4 = true;
                        }
                        // Check 5-parameter overload: (ItemData item, Int32 amount, Int32 x, Int32 y, Boolean)
                        if (method.Parameters.Count == 5 && method.Parameters[0].ParameterType.Name == "ItemData" && method.Parameters[4].ParameterType.Name == "Boolean")
                        {
                            // The target must also take Boolean as its fifth parameter, which is
                            // why the 0 pushed below arrives as false.
                            params5Method = method;
                        }
                    }
                }

                if (!hasParams4 && params5Method != null)
                {
                    var newAddMethod4 = new MethodDefinition(
                        "AddItem",
                        MethodAttributes.Public | MethodAttributes.HideBySig,
                        params5Method.ReturnType
                    );

                    // The parameter types come from the target overload rather than being fixed,
                    // so the bridge's first four parameter types always match the method it calls.
                    var paramItem = new ParameterDefinition("item", ParameterAttributes.None, params5Method.Parameters[0].ParameterType);
                    var paramAmount = new ParameterDefinition("amount", ParameterAttributes.None, params5Method.Parameters[1].ParameterType);
                    var paramX = new ParameterDefinition("x", ParameterAttributes.None, params5Method.Parameters[2].ParameterType);
                    var paramY = new ParameterDefinition("y", ParameterAttributes.None, params5Method.Parameters[3].ParameterType);

                    newAddMethod4.Parameters.Add(paramItem);
                    newAddMethod4.Parameters.Add(paramAmount);
                    newAddMethod4.Parameters.Add(paramX);
                    newAddMethod4.Parameters.Add(paramY);

                    var il = newAddMethod4.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldarg_0); // this
                    il.Emit(OpCodes.Ldarg, paramItem);
                    il.Emit(OpCodes.Ldarg, paramAmount);
                    il.Emit(OpCodes.Ldarg, paramX);
                    il.Emit(OpCodes.Ldarg, paramY);
                    il.Emit(OpCodes.Ldc_I4_0); // false
                    il.Emit(OpCodes.Callvirt, params5Method); // 5-arg overload
                    il.Emit(OpCodes.Ret);

                    inventoryType.Methods.Add(newAddMethod4);
                    System.Console.WriteLine("[SEManPatch] Successfully injected 4-param AddItem bridge into Inventory!");
                }
            }

            // Target = PieceTable class
            var pieceTableType = assembly.MainModule.GetType("PieceTable");
            if (pieceTableType != null)
            {
                // Resolve Piece type
                var pieceType = assembly.MainModule.GetType("Piece");
                // Without a Piece type the whole PieceTable step is skipped.
                if (pieceType != null)
                {
                    // Import List<> type and construct List<List<Piece>> generic type
                    var listGenericRef = assembly.MainModule.ImportReference(typeof(List<>));
                    var listOfPieceType = new GenericInstanceType(listGenericRef)
                    {
                        GenericArguments = { pieceType }
                    };
                    var listOfListOfPieceType = new GenericInstanceType(listGenericRef)
                    {
                        GenericArguments = { listOfPieceType }
                    };

                    // Check if m_availablePieces already exists
                    bool hasAvailablePieces = false;
                    foreach (var field in pieceTableType.Fields)
                    {
                        // Any existing field with this name whose full type name contains List
                        // counts as present, whatever its element type.
                        if (field.Name == "m_availablePieces" && field.FieldType.FullName.Contains("List"))
                        {
                            hasAvailablePieces = true;
                            break;
                        }
                    }

                    if (!hasAvailablePieces)
                    {
                        // Inject m_availablePieces field definition
                        var availablePiecesField = new FieldDefinition(
                            "m_availablePieces",
                            FieldAttributes.Public,
                            listOfListOfPieceType
                        );
                        pieceTableType.Fields.Add(availablePiecesField);
                        System.Console.WriteLine("[SEManPatch] Successfully injected compatibility m_availablePieces field into PieceTable!");

                        // Locate the original m_availablePiecesByCategory field definition
                        FieldDefinition byCategoryField = null;
                        // This lookup runs after the new field is added, but its name test cannot
                        // match the new field.
                        foreach (var field in pieceTableType.Fields)
                        {
                            if (field.Name == "m_availablePiecesByCategory")
                            {
                                byCategoryField = field;
                                break;
                            }
                        }

                        // If no by-category field exists, the new field is still added, but no
                        // constructor assigns it, so it stays null.
                        if (byCategoryField != null)
                        {
                            // Inject initialization of m_availablePieces in all constructors
                            foreach (var ctor in pieceTableType.Methods)
                            {
                                if (ctor.IsConstructor && !ctor.IsStatic && ctor.HasBody)
                                {
                                    if (ctor.Body.Instructions.Count > 0)
                                    {
                                        var il = ctor.Body.GetILProcessor();
                                        // Insert right before the last instruction
                                        var retInstruction = ctor.Body.Instructions[ctor.Body.Instructions.Count - 1];

                                        il.InsertBefore(retInstruction, il.Create(OpCodes.Ldarg_0)); // this (store target)
                                        il.InsertBefore(retInstruction, il.Create(OpCodes.Ldarg_0)); // this (load source)
                                        il.InsertBefore(retInstruction, il.Create(OpCodes.Ldfld, byCategoryField)); // this.m_availablePiecesByCategory
                                        il.InsertBefore(retInstruction, il.Create(OpCodes.Stfld, availablePiecesField)); // this.m_availablePieces = this.m_availablePiecesByCategory
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
