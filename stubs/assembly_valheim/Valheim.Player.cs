// Stand-in only: spawns the local player, gives the vanilla creature prefabs their character parts,
// and clears the character statics at shutdown.
using UnityEngine;

public static partial class Valheim
{
    // A player body like the game's: ZNetView, Rigidbody, the main CapsuleCollider on the character layer,
    // Skills, Player, and a visual child with an Animator and its CharacterAnimEvent. It becomes the local player.
    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var collider = go.AddComponent<CapsuleCollider>();
        collider.radius = 0.4f;
        collider.height = 1.85f;
        collider.center = Vector3.up * 0.925f;
        var visual = new GameObject("Visual") { layer = go.layer };
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        go.AddComponent<Skills>();
        var player = go.AddComponent<Player>();
        player.m_name = "Player";
        go.SetActive(true);
        player.SetLocalPlayer();
        return player;
    }

    // Called by the vanilla builder for each creature prefab (which already has its ZNetView and CharacterDrop).
    static partial void BuildCreature(GameObject prefab)
    {
        var collider = prefab.AddComponent<CapsuleCollider>();
        collider.radius = 0.5f;
        collider.height = 2f;
        collider.center = Vector3.up;
        prefab.AddComponent<Rigidbody>();
        var visual = new GameObject("Visual") { layer = prefab.layer };
        visual.transform.SetParent(prefab.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        var humanoid = prefab.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_" + prefab.name.ToLowerInvariant();
        humanoid.m_health = 100f;
    }

    static partial void ShutdownCharacters()
    {
        Player.ResetStatics();
        CinematicsManager.s_playing = false;
    }
}
