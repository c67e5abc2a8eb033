// Stand-in for the game's camera: the CameraManager singleton and its current camera, a via.Camera
// component with a field of view on the camera's GameObject and Transform. Like the game's camera
// controller, the world puts the camera back at its place behind the player every frame unless
// the plug-in moved it in that frame.
using REFrameworkNET;

namespace StandIn
{
    public static partial class World
    {
        public static ManagedObject Camera { get; private set; } = null!;
        public static ManagedObject CameraTransform { get; private set; } = null!;

        private static bool _cameraMovedThisFrame;

        static partial void BuildCamera()
        {
            _cameraMovedThisFrame = false;
            // Until the plug-in sets the position in a frame, the camera is where the controller
            // puts it.
            var transformType = new TypeDefinition("via.Transform", register: false)
                .Def("get_Position", (self, _) => _cameraMovedThisFrame ? self!.GetField("Position") : CameraFollowPosition())
                .Def("set_Position", (self, args) => { self!.SetField("Position", args[0]); _cameraMovedThisFrame = true; return null; });
            CameraTransform = new ManagedObject(transformType, "Camera.Transform").Init("Position", CameraFollowPosition());
            var cameraObject = NewGameObject("Camera", CameraTransform);

            var cameraType = new TypeDefinition("via.Camera").DefProperty("GameObject", setter: false).DefProperty("FOV");
            Camera = AddComponent(cameraObject, new ManagedObject(cameraType, "Camera").Init("FOV", 68f));

            API.ManagedSingletons["app.ropeway.CameraManager"] = new ManagedObject(new TypeDefinition("app.ropeway.CameraManager")
                .Def("get_CurrentCamera", (_, _) => Camera), "CameraManager");
        }

        /// <summary>1.6 above and 2 behind the player.</summary>
        private static Vec3 CameraFollowPosition()
        {
            var player = Vec3.From(PlayerTransform.GetField("Position"));
            return new Vec3(player.x, player.y + 1.6f, player.z - 2f);
        }

        static partial void EndFrameCamera()
        {
            if (!_cameraMovedThisFrame) CameraTransform.SetField("Position", CameraFollowPosition());
            _cameraMovedThisFrame = false;
        }
    }
}
