// Stand-in for the player's motion: the player condition's Motion component, whose secondary play
// speed scales the player's animations, and the MotionFsm2 component on the player's GameObject,
// whose trees each name their current node.
using System;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;

namespace StandIn
{
    public static partial class World
    {
        public static ManagedObject Motion { get; private set; } = null!;

        static partial void BuildMotion()
        {
            var motionType = new TypeDefinition("via.motion.Motion").DefProperty("SecondaryPlaySpeed").DefProperty("GameObject", setter: false);
            Motion = AddComponent(Player, new ManagedObject(motionType, "Motion").Init("SecondaryPlaySpeed", 1f));
            Condition.GetTypeDefinition()!.DefField("<Motion>k__BackingField");
            Condition.Init("<Motion>k__BackingField", Motion);

            // One tree, standing.
            var fsmType = new TypeDefinition("via.motion.MotionFsm2")
                .Def("getTreeCount", (self, _) => (uint)NodeNames(self!).Length)
                .Def("getCurrentNodeName", (self, args) => NodeNames(self!)[Convert.ToInt32(args[0])]);
            AddComponent(Player, new ManagedObject(fsmType, "MotionFsm2").Init("CurrentNodeNames", new[] { "Stand" }));

            GameObjectType.Def("getComponent", (self, args) =>
                ((List<ManagedObject>)self!.GetField("Components")!).FirstOrDefault(c => c.GetTypeDefinition() == args[0]));
        }

        private static string[] NodeNames(UnifiedObject fsm) => (string[])fsm.GetField("CurrentNodeNames")!;
    }
}
