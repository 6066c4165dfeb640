// Stand-in for the Unity engine: the Input System mouse (buttons and scroll fed by the host and tests).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse : Pointer
    {
        static readonly Mouse s_Current = new Mouse();

        float _scrollX;
        float _scrollY;

        Mouse()
            : base("Mouse")
        {
            leftButton = new ButtonControl("leftButton");
            rightButton = new ButtonControl("rightButton");
            middleButton = new ButtonControl("middleButton");
            scroll = new Vector2Control("scroll", () => new Vector2(_scrollX, _scrollY));
        }

        /// <summary>The WebGL player always has a mouse, so this is never null here.</summary>
        public static new Mouse current => s_Current;

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }

        /// <summary>
        /// Scroll added since the end of the previous frame, as the WebGL player reports it: one
        /// wheel notch is 120 (positive y scrolls up, away from the user).
        /// </summary>
        public Vector2Control scroll { get; }

        /// <summary>Stand-in only: presses or releases a button (0 left, 1 right, 2 middle).</summary>
        public void SetButton(int button, bool down)
        {
            ButtonControl b = Button(button);
            if (b != null)
                b.SetDown(down);
        }

        /// <summary>Stand-in only: adds vertical scroll (120 a notch); reset at each frame's end.</summary>
        public void AddScroll(float dy)
        {
            _scrollY += dy;
        }

        internal ButtonControl Button(int button)
        {
            switch (button)
            {
                case 0:
                    return leftButton;
                case 1:
                    return rightButton;
                case 2:
                    return middleButton;
                default:
                    return null;
            }
        }

        internal override void EndFrame()
        {
            base.EndFrame();
            leftButton.EndFrame();
            rightButton.EndFrame();
            middleButton.EndFrame();
            _scrollX = 0f;
            _scrollY = 0f;
        }

        internal override void ResetState()
        {
            base.ResetState();
            leftButton.ResetState();
            rightButton.ResetState();
            middleButton.ResetState();
            _scrollX = 0f;
            _scrollY = 0f;
        }
    }
}
