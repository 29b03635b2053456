/*
 * Turns a right-button mouse drag into a stream of offsets scaled to the screen size. Start
 * records the cursor as the anchor, then a BackgroundWorker polls the Win32 cursor and key state
 * every 10 ms. Each changed sample raises MouseMove with the anchor-minus-current distance divided
 * by the primary screen size in device pixels. Releasing the button or calling Stop ends the loop
 * through the shared toTrack flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace milaNo.UI
{
    public class MouseTracker
    {
        #region Mouse Tracking

        /// <summary>
        /// Sequential layout matches the two 32-bit fields that GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public Int32 X;
            public Int32 Y;
        };

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        #endregion

        #region MouseTracker Regular Class Implementation

        /// <summary>
        /// Last polled position, starting at 0,0 and kept across Start calls, so only a sample that
        /// differs from it is acted on.
        /// </summary>
        private int _x = 0;
        private int _y = 0;

        private int Start_x;
        private int Start_y;

        bool toTrack;


        //X and Y equal to -1 means tracking is stopped and mouse is up
        public static POINT GetMousePosition()
        {
            POINT position = new POINT();
            position.X = -1;
            position.Y = -1;
            // Virtual key 0x02 is the right mouse button. The high bit means held now (the low bit
            // only tells of a press since the last call); if it is not held the method returns
            // (-1, -1).
            if ((GetAsyncKeyState(0x02) & 0x8000) != 0) // RMB is pressed
            {
                GetCursorPos(out position);
            }

            return position;

        }

        public void Stop()
        {
            this.toTrack = false;
        }

        public void Start()
        {
            toTrack = true;

            //Remember Initial position
            POINT start = GetMousePosition();
            this.Start_x = start.X;
            this.Start_y = start.Y;

            var worker = new BackgroundWorker();
            worker.DoWork +=
                (s, args) =>

                    {
                        // Stop only clears the flag, so the loop ends after its current iteration
                        // and sleep.
                        while (this.toTrack)
                        {
                            POINT p = GetMousePosition();

                            if ((p.X != this._x) || (p.Y != this._y))
                            {
                                this._x = p.X;
                                this._y = p.Y;
                                if (p.X != -1)
                                {
                                    // Anchor minus current, so moving left or up gives positive
                                    // values. Example: anchor (1000,500), cursor (904,560), screen
                                    // 1920x1080 gives X = 96/1920 = 0.05 and Y = -60/1080 ≈
                                    // -0.056.
                                    Point OnClickMouseOffset = new Point(Start_x - p.X, Start_y - p.Y);

                                    OnClickMouseOffset.X = OnClickMouseOffset.X / XRes;
                                    OnClickMouseOffset.Y = OnClickMouseOffset.Y / YRes;

                                    // Raised on the worker's thread, not the UI thread.
                                    MouseMove(this, OnClickMouseOffset);
                                }
                                else
                                {
                                    // A (-1,-1) sample means the right button was released, which
                                    // ends tracking just as Stop would.
                                    this.toTrack = false;
                                }

                            }

                            Thread.Sleep(10);

                        }
                    };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Evaluated when the tracker is constructed, so Application.Current.MainWindow must
        /// already have a presentation source.
        /// </summary>
        private double YRes = MouseTracker.GetDpiSafeResolution().Y;
        private double XRes = MouseTracker.GetDpiSafeResolution().X;

        private static Point GetDpiSafeResolution()
        {
            Matrix m = PresentationSource.FromVisual(Application.Current.MainWindow).CompositionTarget.TransformToDevice;
            // SystemParameters gives device-independent units, and the TransformToDevice scale
            // converts them to pixels, so 1536 units at 125% scaling become 1920.
            double width = SystemParameters.PrimaryScreenWidth * m.M11;
            double height = SystemParameters.PrimaryScreenHeight * m.M22;


            return new Point(width, height);
        }

        public event EventHandler<Point> MouseMove;

        #endregion

    }
}
