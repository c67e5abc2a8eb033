// Stand-in for the player's health and status in the game: the condition's poison and burning
// flags, its onHitDamage with the game's DamageParam, and whole hit points on the controller.
using REFrameworkNET;

namespace StandIn
{
    public static partial class World
    {
        static partial void BuildHealth()
        {
            // Hit points are whole numbers; the plug-in sets them from an int or a float.
            HitPoint.GetTypeDefinition()!
                .Def("set_CurrentHitPoint", (self, args) => { self!.SetField("CurrentHitPoint", Int(args[0])); return null; });

            new TypeDefinition("app.ropeway.DamageParam").DefProperty("Damage");

            Condition.GetTypeDefinition()!
                .DefProperty("IsPoison").DefProperty("IsBurning")
                .Def("onHitDamage", (_, args) => { Damage(HitPoint, Int(((UnifiedObject)args[0]!).GetField("Damage"))); return null; });
            Condition.Init("IsPoison", false).Init("IsBurning", false);
        }
    }
}
