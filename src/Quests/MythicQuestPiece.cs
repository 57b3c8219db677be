/*
 * Registers a buildable NPC piece with Jotunn. The constructor subscribes to the vanilla-prefabs
 * event. Register unsubscribes itself first so it runs once, then clones NPC_Odin and strips its
 * Odin components. It makes the clone networked and persistent, ensures a Piece, attaches the
 * interaction behaviour and swaps the colliders for one capsule. Finally it adds the piece to the
 * Hammer table for one recoverable Wood. Dispose removes the subscription in case the event never
 * fired.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlreLio.Quests;

internal sealed class MythicQuestPiece : IDisposable
{
    public const string PrefabName = "Obvinia_MythicQuestNPC";

    public MythicQuestPiece()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        var root = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "NPC_Odin");
        if (root == null) throw new InvalidOperationException("Could not clone NPC_Odin.");
        // Removes every Odin component from the clone, so none of that NPC behaviour stays on the
        // prefab.
        foreach (var odin in root.GetComponentsInChildren<Odin>(true)) UnityEngine.Object.DestroyImmediate(odin);
        var net = root.GetComponent<ZNetView>() ?? root.AddComponent<ZNetView>();
        net.m_persistent = true;
        net.m_type = ZDO.ObjectType.Default;
        var piece = root.GetComponent<Piece>() ?? root.AddComponent<Piece>();
        piece.m_craftingStation = null;
        // RequireComponent on MythicNPCInteract makes Unity add a MythicAltarAura alongside it.
        root.AddComponent<MythicNPCInteract>();

        // All original colliders are switched off and replaced by one solid capsule. With height
        // 2.4 centered at 1.2, it spans from the root up to 2.4 with radius 0.45.
        foreach (var collider in root.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        root.layer = LayerMask.NameToLayer("piece");
        var bounds = root.AddComponent<CapsuleCollider>();
        bounds.center = new Vector3(0, 1.2f, 0);
        bounds.height = 2.4f;
        bounds.radius = 0.45f;
        bounds.isTrigger = false;

        // Borrows the workbench piece icon for the hammer menu.
        var workbench = PrefabManager.Instance.GetPrefab("piece_workbench").GetComponent<Piece>();
        var config = new PieceConfig
        {
            Name = MythicNPCInteract.DisplayName,
            Description = "Speak with the Ancient Vanguard about mythic quests.",
            PieceTable = "Hammer",
            Category = "Misc",
            Icon = workbench.m_icon,
            Requirements =
            [
                new RequirementConfig { Item = "Wood", Amount = 1, Recover = true },
            ],
        };
        // A failed registration throws rather than leaving the piece missing silently.
        if (!PieceManager.Instance.AddPiece(new CustomPiece(root, false, config)))
            throw new InvalidOperationException("Could not register the Mythic quest NPC.");
    }

    public void Dispose()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }
}
