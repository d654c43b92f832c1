// Stand-in for the host game's prefabs: the example world's objects, each a persistent network view
// plus the components the game gives it, registered in the scene by name.
using UnityEngine;

internal static class Prefabs
{
    internal static void Register(ZNetScene scene)
    {
        scene.AddPrefab("Player", root => { root.AddComponent<ZNetView>(); root.AddComponent<Player>(); });
        scene.AddPrefab("door", root => { View(root); root.AddComponent<Door>(); });
        scene.AddPrefab("chest", root => { View(root); root.AddComponent<Container>(); });
        scene.AddPrefab("sign", root => { View(root); root.AddComponent<Sign>(); });
        scene.AddPrefab("portal", root => { View(root); root.AddComponent<TeleportWorld>(); });
        scene.AddPrefab("incinerator", root => { View(root); root.AddComponent<Incinerator>().m_container = root.AddComponent<Container>(); });
        scene.AddPrefab("smelter", root => { View(root); root.AddComponent<Smelter>(); });
        scene.AddPrefab("wolf", root => { Creature(root); root.AddComponent<Tameable>().m_commandable = true; });
        scene.AddPrefab("raider", Creature);
    }

    private static void View(GameObject root) => root.AddComponent<ZNetView>().m_persistent = true;

    private static void Creature(GameObject root)
    {
        View(root);
        root.AddComponent<Character>().m_faction = Character.Faction.Monsters;
        root.AddComponent<MonsterAI>();
    }
}
