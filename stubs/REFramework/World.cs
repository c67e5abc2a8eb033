// Stand-in for the running game: the objects and singletons that the plug-in reads and writes,
// built fresh by Build(). Each area of the game lives in its own World.*.cs file. Every change the
// plug-in makes goes to Changed as one line: object, member, old and new value.
using System;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;

namespace StandIn
{
    /// <summary>
    /// Builds and drives a scripted copy of the game's objects for the plug-in to run against.
    /// Build works under Sync: it clears the registered singletons and the scene list, defines the
    /// GameObject, Transform, hit point controller and player condition types, seeds their fields
    /// with Init, and registers the managers as singletons. The partial Build steps run last and in
    /// a fixed order, because they extend objects made just before them; for example, BuildEnemies
    /// uses the Motion type that BuildMotion creates. Host commands such as SetHealth, ToggleMenu
    /// and RequestLoad write fields with SetField. EndFrame clears a pending load request after one
    /// frame and then runs the camera step.
    /// </summary>
    public static class WorldExtensions
    {
        /// <summary>Sets a field at construction, without a report.</summary>
        public static T Init<T>(this T obj, string name, object? value) where T : UnifiedObject
        {
            obj.InitField(name, value);
            return obj;
        }
    }

    public static partial class World
    {
        public static event Action<string>? Changed;

        public static readonly object Sync = new();

        public static ManagedObject PlayerManager { get; private set; } = null!;
        public static ManagedObject Player { get; private set; } = null!;
        public static ManagedObject PlayerTransform { get; private set; } = null!;
        public static ManagedObject Condition { get; private set; } = null!;
        public static ManagedObject HitPoint { get; private set; } = null!;
        public static ManagedObject MainFlow { get; private set; } = null!;
        public static ManagedObject GuiMaster { get; private set; } = null!;
        public static ManagedObject Scene { get; private set; } = null!;
        public static ManagedObject LoadBehavior { get; private set; } = null!;

        /// <summary>The scene's GameObjects, in the order the scene lists them.</summary>
        public static List<ManagedObject> SceneObjects { get; } = new();

        public static TypeDefinition GameObjectType { get; private set; } = null!;
        public static TypeDefinition TransformType { get; private set; } = null!;

        public static readonly Dictionary<string, string> CharacterIds = new()
        {
            ["leon"] = "pl0000", ["claire"] = "pl1000", ["ada"] = "pl2000", ["sherry"] = "pl3000",
        };

        public static void Report(UnifiedObject obj, string member, object? oldValue, object? newValue) =>
            Changed?.Invoke($"[world] {obj.Label}.{member}: {Format(oldValue)} -> {Format(newValue)}");

        private static string Format(object? value) => value switch
        {
            null => "null",
            float f => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "null",
        };

        public static int Int(object? value) => Convert.ToInt32(value);
        public static float Float(object? value) => Convert.ToSingle(value);
        public static bool Bool(object? value) => Convert.ToBoolean(value);

        /// <summary>Builds the world in its starting state and registers its singletons.</summary>
        public static void Build()
        {
            lock (Sync)
            {
                API.ManagedSingletons.Clear();
                API.NativeSingletons.Clear();
                SceneObjects.Clear();

                GameObjectType = new TypeDefinition("via.GameObject")
                    .DefProperty("Name").DefProperty("Transform", setter: false).DefProperty("UpdateSelf")
                    .Def("destroy", (self, args) => { Destroy((ManagedObject)(args.Length > 0 && args[0] != null ? args[0]! : self!)); return null; });
                TransformType = new TypeDefinition("via.Transform")
                    .DefProperty("GameObject", setter: false).DefProperty("Position").DefProperty("LocalScale")
                    .DefProperty("Child", setter: false).DefProperty("Next", setter: false).DefProperty("Parent", setter: false);

                var hitPointType = new TypeDefinition("app.ropeway.HitPointController")
                    .DefProperty("CurrentHitPoint").DefProperty("DefaultHitPoint", setter: false)
                    .DefProperty("IsDead").DefProperty("Invincible").DefProperty("NoDamage")
                    .Def("addDamage", (self, args) => { Damage(self!, Int(args[0])); return null; })
                    .Def("recovery", (self, args) =>
                    {
                        var hp = self!;
                        hp.SetField("CurrentHitPoint", Math.Min(Int(hp.GetField("DefaultHitPoint")), Int(hp.GetField("CurrentHitPoint")) + Int(args[0])));
                        return null;
                    })
                    .Def("dead", (self, _) => { Damage(self!, Int(self!.GetField("CurrentHitPoint"))); return null; });
                HitPoint = new ManagedObject(hitPointType, "HitPointController");
                HitPoint.Init("CurrentHitPoint", 1200).Init("DefaultHitPoint", 1200).Init("IsDead", false)
                    .Init("Invincible", false).Init("NoDamage", false);

                var conditionType = new TypeDefinition("app.ropeway.survivor.player.PlayerCondition")
                    .DefField("<HitPointController>k__BackingField").DefField("<IsEvent>k__BackingField");
                Condition = new ManagedObject(conditionType, "PlayerCondition");
                Condition.Init("<HitPointController>k__BackingField", HitPoint).Init("<IsEvent>k__BackingField", false);

                PlayerTransform = new ManagedObject(TransformType, "pl0000.Transform");
                PlayerTransform.Init("Position", new Vec3(0f, 0f, 0f)).Init("LocalScale", new Vec3(1f, 1f, 1f));
                Player = NewGameObject("pl0000", PlayerTransform);

                PlayerManager = new ManagedObject(new TypeDefinition("app.ropeway.PlayerManager")
                    .Def("get_CurrentPlayer", (_, _) => Player)
                    .Def("get_CurrentPlayerCondition", (_, _) => Condition), "PlayerManager");

                // MainState 6 is the in-game state.
                MainFlow = new ManagedObject(new TypeDefinition("app.ropeway.gamemastering.MainFlowManager")
                    .DefField("_CurrentMainState"), "MainFlowManager");
                MainFlow.Init("_CurrentMainState", 6);

                GuiMaster = new ManagedObject(new TypeDefinition("app.ropeway.gui.GUIMaster")
                    .DefProperty("IsOpenInventory").DefProperty("IsOpenMap").DefProperty("IsOpenPause")
                    .DefProperty("IsOpenPauseForEvent"), "GUIMaster");
                GuiMaster.Init("IsOpenInventory", false).Init("IsOpenMap", false).Init("IsOpenPause", false)
                    .Init("IsOpenPauseForEvent", false);

                var loadType = new TypeDefinition("app.ropeway.gui.LoadBehavior").DefField("IsLoaded").DefField("KeepRequest");
                LoadBehavior = new ManagedObject(loadType, "LoadBehavior");
                LoadBehavior.Init("IsLoaded", false).Init("KeepRequest", false);

                Scene = new ManagedObject(new TypeDefinition("via.Scene")
                    .Def("findComponents", (_, args) => FindComponents(args[0] as TypeDefinition)), "Scene");
                var sceneManager = new NativeObject(0x1000, new TypeDefinition("via.SceneManager")
                    .Def("get_CurrentScene", (_, _) => Scene));

                API.ManagedSingletons["app.ropeway.PlayerManager"] = PlayerManager;
                API.ManagedSingletons["app.ropeway.gamemastering.MainFlowManager"] = MainFlow;
                API.ManagedSingletons["app.ropeway.gui.GUIMaster"] = GuiMaster;
                API.NativeSingletons["via.SceneManager"] = sceneManager;

                BuildHealth();
                BuildCamera();
                BuildMotion();
                BuildInventory();
                BuildEnemies();
                BuildAppearance();
            }
        }

        static partial void BuildHealth();
        static partial void BuildCamera();
        static partial void BuildMotion();
        static partial void BuildInventory();
        static partial void BuildEnemies();
        static partial void BuildAppearance();

        /// <summary>Lowers hit points, floored at 0; at 0 the controller is dead.</summary>
        private static void Damage(UnifiedObject hp, int amount)
        {
            var now = Math.Max(0, Int(hp.GetField("CurrentHitPoint")) - amount);
            hp.SetField("CurrentHitPoint", now);
            if (now == 0) hp.SetField("IsDead", true);
        }

        /// <summary>A scene GameObject with its Transform; it is listed in the scene.</summary>
        public static ManagedObject NewGameObject(string name, ManagedObject? transform = null)
        {
            var go = new ManagedObject(GameObjectType, name);
            transform ??= new ManagedObject(TransformType, name + ".Transform").Init("Position", new Vec3()).Init("LocalScale", new Vec3(1f, 1f, 1f));
            go.Init("Name", name).Init("Transform", transform).Init("UpdateSelf", true).Init("Components", new List<ManagedObject>());
            transform.Init("GameObject", go);
            lock (Sync) SceneObjects.Add(go);
            return go;
        }

        /// <summary>Adds a component to a GameObject; the component answers get_GameObject.</summary>
        public static ManagedObject AddComponent(ManagedObject gameObject, ManagedObject component)
        {
            ((List<ManagedObject>)gameObject.GetField("Components")!).Add(component);
            component.Init("GameObject", gameObject);
            return component;
        }

        public static void Destroy(ManagedObject gameObject)
        {
            lock (Sync)
            {
                if (!SceneObjects.Remove(gameObject)) return;
            }
            gameObject.SetField("Destroyed", true);
        }

        public static bool IsDestroyed(ManagedObject gameObject) => gameObject.GetField("Destroyed") is true;

        private static ManagedObject[] FindComponents(TypeDefinition? type)
        {
            if (type == null) return Array.Empty<ManagedObject>();
            if (type == LoadBehavior.GetTypeDefinition()) return new[] { LoadBehavior };
            lock (Sync)
            {
                return SceneObjects
                    .SelectMany(go => (List<ManagedObject>)go.GetField("Components")!)
                    .Where(c => c.GetTypeDefinition() == type)
                    .ToArray();
            }
        }

        /// <summary>Host command: switches the current player to another character.</summary>
        public static bool SetCharacter(string name)
        {
            if (!CharacterIds.TryGetValue(name.ToLowerInvariant(), out var id)) return false;
            Player.SetField("Name", id);
            Player.Label = id;
            PlayerTransform.Label = id + ".Transform";
            return true;
        }

        /// <summary>Host command: sets the player's hit points.</summary>
        public static void SetHealth(int hp)
        {
            HitPoint.SetField("CurrentHitPoint", Math.Max(0, hp));
            HitPoint.SetField("IsDead", hp <= 0);
        }

        /// <summary>Host command: opens or closes the pause menu.</summary>
        public static bool ToggleMenu()
        {
            var open = !Bool(GuiMaster.GetField("IsOpenPause"));
            GuiMaster.SetField("IsOpenPause", open);
            return open;
        }

        /// <summary>Host command: a load request, held for one frame.</summary>
        public static void RequestLoad() => LoadBehavior.SetField("KeepRequest", true);

        /// <summary>Called by the host after each frame.</summary>
        public static void EndFrame()
        {
            if (Bool(LoadBehavior.GetField("KeepRequest"))) LoadBehavior.SetField("KeepRequest", false);
            EndFrameCamera();
        }

        static partial void EndFrameCamera();

        /// <summary>Host command: a summary of the world's state.</summary>
        public static string Describe()
        {
            var lines = new List<string>
            {
                $"player {Player.GetField("Name")} hp {HitPoint.GetField("CurrentHitPoint")}/{HitPoint.GetField("DefaultHitPoint")} dead {HitPoint.GetField("IsDead")}",
                $"menu open {GuiMaster.GetField("IsOpenPause")}, main state {MainFlow.GetField("_CurrentMainState")}",
            };
            lines.Add(DescribeInventory());
            DescribeEnemies(lines);
            return string.Join(Environment.NewLine, lines);
        }

    }
}
