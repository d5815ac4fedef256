// Stand-in for a game controller, a device this machine lacks: it plugs a virtual controller into SDL (the
// libSDL2 that MonoGame ships) inside the game's process, so MonoGame's GamePad reads it like a real one, and
// each frame sets its buttons from the keyboard (keys in the README) and from what a test presses.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace StorageHero
{
    public class VirtualController : GameComponent
    {
        private const string Sdl = "libSDL2-2.0.so.0";
        private const int StickUp = -32768, StickDown = 32767;

        [DllImport(Sdl)] private static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        [DllImport(Sdl)] private static extern int SDL_JoystickDetachVirtual(int deviceIndex);
        [DllImport(Sdl)] private static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(Sdl)] private static extern void SDL_JoystickClose(IntPtr joystick);
        [DllImport(Sdl)] private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(Sdl)] private static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

        // The keys and the SDL game controller buttons they press.
        private static readonly (Keys key, Buttons button, int sdlButton)[] ButtonKeys =
        {
            (Keys.A, Buttons.A, 0), (Keys.B, Buttons.B, 1), (Keys.X, Buttons.X, 2), (Keys.Y, Buttons.Y, 3),
            (Keys.Escape, Buttons.Back, 4), (Keys.Enter, Buttons.Start, 6),
            (Keys.Up, Buttons.DPadUp, 11), (Keys.Down, Buttons.DPadDown, 12),
        };

        private readonly HashSet<Buttons> pressed = new HashSet<Buttons>();
        private IntPtr joystick;
        private int deviceIndex = -1;

        public VirtualController(Game game) : base(game)
        {
            Current = this;
        }

        /// <summary>The controller last made, for tests to reach the running game.</summary>
        public static VirtualController Current { get; private set; }

        /// <summary>Whether it is plugged in; a test can unplug it.</summary>
        public bool IsPlugged { get; set; } = true;

        /// <summary>The frames that have passed.</summary>
        public int Frames { get; private set; }

        public void Press(Buttons button)
        {
            lock (pressed) pressed.Add(button);
        }

        public void Release(Buttons button)
        {
            lock (pressed) pressed.Remove(button);
        }

        public override void Update(GameTime gameTime)
        {
            if (IsPlugged && joystick == IntPtr.Zero)
            {
                deviceIndex = SDL_JoystickAttachVirtual(1, 6, 15, 0);
                joystick = SDL_JoystickOpen(deviceIndex);
            }
            else if (!IsPlugged && joystick != IntPtr.Zero)
            {
                SDL_JoystickClose(joystick);
                SDL_JoystickDetachVirtual(deviceIndex);
                joystick = IntPtr.Zero;
            }

            if (joystick != IntPtr.Zero)
            {
                KeyboardState keyboard = Keyboard.GetState();
                HashSet<Buttons> held;
                lock (pressed) held = new HashSet<Buttons>(pressed);
                foreach (var (key, button, sdlButton) in ButtonKeys)
                {
                    SDL_JoystickSetVirtualButton(joystick, sdlButton, (byte)(keyboard.IsKeyDown(key) || held.Contains(button) ? 1 : 0));
                }
                bool up = keyboard.IsKeyDown(Keys.W) || held.Contains(Buttons.LeftThumbstickUp);
                bool down = keyboard.IsKeyDown(Keys.S) || held.Contains(Buttons.LeftThumbstickDown);
                SDL_JoystickSetVirtualAxis(joystick, 1, (short)(up ? StickUp : down ? StickDown : 0));
            }

            Frames++;
            base.Update(gameTime);
        }
    }
}
