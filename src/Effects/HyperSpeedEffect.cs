namespace RE2DotNet_CC.Effects;

public class HyperSpeedEffect : PlayerSpeedEffect
{
    public override string Code => "hyper";
    /// <summary>
    /// Three times normal speed, the highest of the player speeds.
    /// </summary>
    protected override float Speed => 3.0f;
}
