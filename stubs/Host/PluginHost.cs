// Stand-in for REFramework.NET's host part: finds the plug-in's [PluginEntryPoint],
// [PluginExitPoint] and [Callback] methods, calls them, and runs frames (UpdateMotion,
// BeginRendering, then an ImGui frame with ImGuiRender) against the stand-in world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using ImGuiNET;
using REFrameworkNET.Attributes;
using REFrameworkNET.Callbacks;
using StandIn;

namespace Host
{
    public sealed class PluginHost
    {
        private readonly List<MethodInfo> _entry = new();
        private readonly List<MethodInfo> _exit = new();
        private readonly Dictionary<Type, List<MethodInfo>> _callbacks = new();
        private readonly Queue<(ImGuiKey Key, bool Down)> _keyEvents = new();
        private bool _captureUi;
        private string _uiText = "";
        private IntPtr _imgui;

        public PluginHost(Assembly plugin)
        {
            foreach (var method in plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                if (method.GetCustomAttribute<PluginEntryPointAttribute>() != null) _entry.Add(method);
                if (method.GetCustomAttribute<PluginExitPointAttribute>() != null) _exit.Add(method);
                foreach (var callback in method.GetCustomAttributes<CallbackAttribute>())
                {
                    if (!_callbacks.TryGetValue(callback.CallbackClass, out var list))
                        _callbacks[callback.CallbackClass] = list = new List<MethodInfo>();
                    list.Add(method);
                }
            }
        }

        /// <summary>Makes the ImGui context and calls the plug-in's entry point.</summary>
        public void Start()
        {
            _imgui = ImGui.CreateContext();
            var io = ImGui.GetIO();
            io.DisplaySize = new Vector2(1280, 720);
            unsafe { io.NativePtr->IniFilename = null; }
            io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard;
            io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
            // The font texture gets a fixed id and the draw data from ImGui.Render is never drawn,
            // so nothing appears on screen; REFramework.NET draws its ImGui frame through the
            // game's renderer.
            io.Fonts.SetTexID((IntPtr)1);
            Invoke(_entry);
        }

        public void Stop()
        {
            Invoke(_exit);
            if (_imgui != IntPtr.Zero) ImGui.DestroyContext(_imgui);
            _imgui = IntPtr.Zero;
        }

        /// <summary>One game frame: motion, rendering, then the ImGui frame.</summary>
        public void Frame(float deltaTime = 1f / 60f)
        {
            Run<UpdateMotion>();
            Run<BeginRendering>();
            var io = ImGui.GetIO();
            io.DeltaTime = deltaTime;
            if (_keyEvents.Count > 0)
            {
                var (key, down) = _keyEvents.Dequeue();
                io.AddKeyEvent(key, down);
            }
            ImGui.NewFrame();
            if (_captureUi) ImGui.LogToClipboard();
            Run<ImGuiRender>();
            if (_captureUi)
            {
                ImGui.LogFinish();
                _uiText = ImGui.GetClipboardText();
                _captureUi = false;
            }
            ImGui.Render();
            World.EndFrame();
        }

        /// <summary>The config window's text as ImGui's text log gives it, read on the next frame.</summary>
        public string CaptureUi()
        {
            _captureUi = true;
            Frame();
            return _uiText;
        }

        /// <summary>Presses and releases a key over the next frames, through ImGui's keyboard navigation.</summary>
        public void PressKey(ImGuiKey key)
        {
            _keyEvents.Enqueue((key, true));
            _keyEvents.Enqueue((key, false));
            Frame();
            Frame();
        }

        /// <summary>Runs one typed command; returns what it prints, or null for an unknown command.</summary>
        public string? Command(string line)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            var arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "player":
                    return World.SetCharacter(arg) ? $"[host] player is {arg}" : "[host] player leon|claire|ada|sherry";
                case "hp":
                    if (!int.TryParse(arg, out var hp)) return "[host] hp N";
                    World.SetHealth(hp);
                    return $"[host] hp set to {hp}";
                case "menu":
                    return World.ToggleMenu() ? "[host] menu opened" : "[host] menu closed";
                case "kill":
                    return World.KillEnemy(arg);
                case "load":
                    World.RequestLoad();
                    return "[host] load requested";
                case "state":
                    return World.Describe();
                case "ui":
                    return CaptureUi();
                case "key":
                    ImGuiKey? key = arg switch
                    {
                        "up" => ImGuiKey.UpArrow,
                        "down" => ImGuiKey.DownArrow,
                        "left" => ImGuiKey.LeftArrow,
                        "right" => ImGuiKey.RightArrow,
                        "space" => ImGuiKey.Space,
                        // Alt switches navigation to the title bar (collapse and close buttons).
                        "alt" => ImGuiKey.ImGuiMod_Alt,
                        _ => null,
                    };
                    if (key == null) return "[host] key up|down|left|right|space|alt";
                    PressKey(key.Value);
                    return $"[host] pressed {arg}";
                default:
                    return null;
            }
        }

        private void Run<T>()
        {
            // Every callback of a class runs once, here, whatever its When value; REFramework.NET
            // runs Pre callbacks before the game's step and Post callbacks after it.
            if (_callbacks.TryGetValue(typeof(T), out var methods)) Invoke(methods);
        }

        private static void Invoke(List<MethodInfo> methods)
        {
            foreach (var method in methods) method.Invoke(null, null);
        }
    }
}
