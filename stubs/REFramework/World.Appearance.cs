// Stand-in for the game's appearance: the scene's root folder listing the scene's GameObjects,
// the game's GameObject helpers (full path, create), the player's head joint that accessories hang
// from, the player's costume, and the post-effect custom layer with its filter params.
using System;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;

namespace StandIn
{
    public static partial class World
    {
        public static ManagedObject PostEffectLayer { get; private set; } = null!;

        static partial void BuildAppearance()
        {
            // The root folder lists every GameObject in the scene.
            var rootFolder = new ManagedObject(new TypeDefinition("via.Folder")
                .Def("get_Children", (_, _) => { lock (Sync) return SceneObjects.ToArray(); }), "root");
            Scene.GetTypeDefinition()!
                .Def("findFolder", (_, args) => (string?)args[0] == "root" ? rootFolder : null)
                .Def("get_PostEffectCustomLayer", (_, _) => PostEffectLayer);

            GameObjectType.Def("create", (_, args) => NewGameObject((string)args[0]!));
            TransformType.Def("set_Parent", (self, args) => { self!.SetField("Parent", args[0]); return null; });
            new TypeDefinition("app.ropeway.GameObjectExtension").Def("getFullPath", (_, args) => FullPath((ManagedObject)args[0]!));

            // The head joint belongs to the player's Transform; its owner is that Transform.
            var headJoint = new ManagedObject(new TypeDefinition("via.Joint")
                .Def("get_Owner", (_, _) => PlayerTransform), "Head");
            Condition.GetTypeDefinition()!.DefField("<HeadJoint>k__BackingField");
            Condition.Init("<HeadJoint>k__BackingField", headJoint);

            PlayerManager.GetTypeDefinition()!.DefProperty("CurrentCostume");
            PlayerManager.Init("CurrentCostume", "Costume_Default");

            var paramType = new TypeDefinition("via.render.PostEffectFilterParam").DefProperty("Name");
            var filterParams = new[] { "Filter_Default", "Filter_Sepia", "Filter_Noir", "Filter_Vivid" }
                .Select(name => new ManagedObject(paramType, name).Init("Name", name))
                .ToArray();
            PostEffectLayer = new ManagedObject(new TypeDefinition("via.render.PostEffectCustomLayer")
                .DefProperty("FilterParams", setter: false).DefProperty("CurrentParam")
                .Def("applyPostEffectParam", (self, args) => { self!.SetField("AppliedParam", args[0]); return null; }),
                "PostEffectCustomLayer");
            PostEffectLayer.Init("FilterParams", filterParams).Init("CurrentParam", filterParams[0]).Init("AppliedParam", filterParams[0]);
        }

        /// <summary>The GameObject's name after its parents' names, joined with '/'.</summary>
        private static string FullPath(ManagedObject gameObject)
        {
            var names = new List<string>();
            for (var transform = gameObject.GetField("Transform") as ManagedObject; transform != null;
                 transform = transform.GetField("Parent") as ManagedObject)
            {
                names.Insert(0, (string)((ManagedObject)transform.GetField("GameObject")!).GetField("Name")!);
            }
            return string.Join("/", names);
        }
    }
}
