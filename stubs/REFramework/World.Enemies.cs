// Stand-in for the game's enemies: the EnemyManager singleton with its active enemy list and its
// spawn step, each enemy a GameObject with an EnemyController component that holds the enemy's
// hit points and its Motion component (play speed); its scale is its Transform's LocalScale.
using System.Collections.Generic;
using REFrameworkNET;

namespace StandIn
{
    public static partial class World
    {
        public static ManagedObject EnemyManager { get; private set; } = null!;
        public static ManagedObject ActiveEnemyList { get; private set; } = null!;

        /// <summary>Every enemy's controller, the starting ones and the spawned ones, in order.</summary>
        public static List<ManagedObject> Enemies { get; } = new();

        private static TypeDefinition _enemyControllerType = null!;

        static partial void BuildEnemies()
        {
            Enemies.Clear();
            // getComponent comes with World.Motion.cs.
            GameObjectType.Def("get_Valid", (self, _) => !IsDestroyed((ManagedObject)self!));
            _enemyControllerType = new TypeDefinition("app.ropeway.EnemyController")
                .DefProperty("HitPoint", "<HitPoint>k__BackingField", setter: false).DefField("<Motion>k__BackingField")
                .DefProperty("GameObject", setter: false).DefProperty("IsSameArea").DefProperty("IsInSight");

            var active = new List<ManagedObject>
            {
                NewEnemy("em0000", 1000, 1000, 1f, 1f, new Vec3(4f, 0f, 6f)),
                NewEnemy("em3000", 400, 1200, 1.2f, 1.1f, new Vec3(-5f, 0f, 8f)),
            };
            ActiveEnemyList = new ManagedObject(new TypeDefinition("System.Collections.Generic.List`1<app.ropeway.EnemyController>")
                .DefField("mSize")
                .Def("get_Item", (self, args) => ((List<ManagedObject>)self!.GetField("_items")!)[Int(args[0])]), "ActiveEnemyList");
            ActiveEnemyList.Init("_items", active).Init("mSize", active.Count);

            // Spawned enemies are not put in the active list: the plug-in tracks them itself.
            EnemyManager = new ManagedObject(new TypeDefinition("app.ropeway.EnemyManager")
                .DefField("<ActiveEnemyList>k__BackingField")
                .Def("spawnEnemy", (_, args) =>
                {
                    var at = Vec3.From(args[1]);
                    var gameObject = (ManagedObject)NewEnemy((string)args[0]!, 1000, 1000, 1f, 1f, new Vec3()).GetField("GameObject")!;
                    ((ManagedObject)gameObject.GetField("Transform")!).SetField("Position", new Vec3(at.x, at.y, at.z));
                    return gameObject;
                }), "EnemyManager");
            EnemyManager.Init("<ActiveEnemyList>k__BackingField", ActiveEnemyList);
            API.ManagedSingletons["app.ropeway.EnemyManager"] = EnemyManager;
        }

        /// <summary>A new enemy GameObject of a kind, named kind_N, with its controller, hit points and motion.</summary>
        private static ManagedObject NewEnemy(string kind, int hitPoints, int defaultHitPoints, float scale, float speed, Vec3 position)
        {
            var name = $"{kind}_{Enemies.Count + 1}";
            var hitPoint = new ManagedObject(HitPoint.GetTypeDefinition()!, name + ".HitPoint")
                .Init("CurrentHitPoint", hitPoints).Init("DefaultHitPoint", defaultHitPoints).Init("IsDead", false);
            var gameObject = NewGameObject(name);
            var motion = AddComponent(gameObject, new ManagedObject(Motion.GetTypeDefinition()!, name + ".Motion").Init("SecondaryPlaySpeed", speed));
            ((ManagedObject)gameObject.GetField("Transform")!).Init("Position", position).Init("LocalScale", new Vec3(scale, scale, scale));
            var controller = AddComponent(gameObject, new ManagedObject(_enemyControllerType, name + ".EnemyController")
                .Init("<HitPoint>k__BackingField", hitPoint).Init("<Motion>k__BackingField", motion)
                .Init("IsSameArea", false).Init("IsInSight", false));
            lock (Sync) Enemies.Add(controller);
            return controller;
        }

        /// <summary>Host command: kills enemy N (the N of its name kind_N).</summary>
        public static string KillEnemy(string number)
        {
            if (!int.TryParse(number, out var n) || n < 1 || n > Enemies.Count) return "[host] kill N (an enemy's number, see state)";
            var hitPoint = (ManagedObject)Enemies[n - 1].GetField("<HitPoint>k__BackingField")!;
            Damage(hitPoint, Int(hitPoint.GetField("CurrentHitPoint")));
            return $"[host] killed {Enemies[n - 1].GetField("GameObject")}";
        }

        /// <summary>The enemies' lines of the state summary.</summary>
        public static void DescribeEnemies(List<string> lines)
        {
            var active = (List<ManagedObject>)ActiveEnemyList.GetField("_items")!;
            foreach (var controller in Enemies)
            {
                var gameObject = (ManagedObject)controller.GetField("GameObject")!;
                var transform = (ManagedObject)gameObject.GetField("Transform")!;
                var hitPoint = (ManagedObject)controller.GetField("<HitPoint>k__BackingField")!;
                var motion = (ManagedObject)controller.GetField("<Motion>k__BackingField")!;
                lines.Add($"enemy {gameObject}{(active.Contains(controller) ? " (active)" : "")}{(IsDestroyed(gameObject) ? " destroyed" : "")}: " +
                          $"hp {hitPoint.GetField("CurrentHitPoint")}/{hitPoint.GetField("DefaultHitPoint")} dead {hitPoint.GetField("IsDead")}, " +
                          $"scale {transform.GetField("LocalScale")}, speed {Format(motion.GetField("SecondaryPlaySpeed"))}, at {transform.GetField("Position")}");
            }
        }
    }
}
