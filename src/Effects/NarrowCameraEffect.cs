/*
 * Camera effect at half field of view under the code narrow.
 */
namespace RE2DotNet_CC.Effects;

public class NarrowCameraEffect : CameraFOVEffect
{
    public override string Code => "narrow";
    protected override float Factor => 0.5f;
}
