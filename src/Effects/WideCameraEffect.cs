/*
 * Widens the view by giving CameraFOVEffect a Factor of 1.5.
 */
namespace RE2DotNet_CC.Effects;

public class WideCameraEffect : CameraFOVEffect
{
    public override string Code => "wide";
    protected override float Factor => 1.5f;
}
