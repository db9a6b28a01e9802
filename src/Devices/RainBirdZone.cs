/*
 * Represents one irrigation zone as a relay device: closing the relay asks the owning controller
 * to water for Minutes, and opening it asks the controller to stop. applyState records the on/off
 * state that the controller reports or commands. It also keeps a timer that turns the zone off
 * locally 30 seconds after its expected run time, in case no status read clears it first.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class RainBirdZone : SOLNOTECRelayDevice
    {
        #region Constants

        /// <summary>
        /// Extra seconds added to the expected run time before the local timer forces the zone off.
        /// </summary>
        public const int cGraceSeconds = 30;

        #endregion

        #region Fields

        SOLNOTECRainBird controller;
        /// <summary>
        /// Run length used by setClose; startZone clamps it to 1..255.
        /// </summary>
        int minutes = 10;

        readonly object timerLock = new object();

        SOLNOTECTimer stateTimer;

        #endregion

        #region Properties

        public int Minutes
        {
            get { return minutes; }
            set { minutes = value; }
        }

        public SOLNOTECRainBird Controller
        {
            get { return controller; }
            private set { controller = value; }
        }

        #endregion

        #region Constructors

        public RainBirdZone(SOLNOTECRainBird controller, int number)
        {
            Controller = controller;
            Number = number;
            ID = number.ToString();
            Name = "Zone " + number;
            Manufacturer = SOLNOTECStrings.Manufacturer;

            hasTransition = false;
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return "Number=" + Number + " [Name=" + Name + "] isOn " + isOn;
        }

        /// <summary>
        /// Closing the relay starts watering; opening it goes through stopZone, which stops all
        /// zones when this one is on.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke("setClose - turn on zone " + Number + " for " + Minutes + " minutes");

            Controller.startZone(Number, Minutes);
        }

        public override void setOpen()
        {
            onConsole?.Invoke("setOpen - turn off zone " + Number);

            Controller.stopZone(Number);
        }

        #endregion

        #region Status

        /// <summary>
        /// Inactive, or seconds of 0 or more, clears the timer. Seconds above 0 start a new timer
        /// for seconds plus 30, so 1200 gives 1230. Active with -1 keeps the current timer. Returns
        /// whether isOn changed.
        /// </summary>
        internal bool applyState(bool active, int seconds)
        {
            onConsole?.Invoke("applyState - zone " + Number + " active=" + active + " seconds=" + seconds);

            bool changed;

            lock (timerLock)
            {
                if (!active || seconds >= 0)
                {
                    if (stateTimer != null)
                    {
                        stateTimer.Dispose();
                        stateTimer = null;
                    }
                }

                if (active && seconds > 0)
                {
                    SOLNOTECTimer timer = null;
                    timer = stateTimer = new SOLNOTECTimer(() => onStateTimeout(timer), seconds + cGraceSeconds, false, false);
                }

                changed = isOn != active;

                isOn = active;
            }

            return changed;
        }

        void onStateTimeout(SOLNOTECTimer fired)
        {
            // Reports through the controller only when the zone was still on.
            onConsole?.Invoke("onStateTimeout - zone " + Number);

            try
            {
                bool changed;

                lock (timerLock)
                {
                    // Does nothing once a later applyState or releaseTimer has replaced or cleared this timer.
                    if (fired != stateTimer) return;

                    changed = applyState(false, 0);
                }

                if (changed)
                {
                    Controller.onUpdate_(this);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("onStateTimeout", ex);
            }
        }

        internal void releaseTimer()
        {
            // Called by the controller's Dispose so that no timer fires after teardown.
            onConsole?.Invoke("releaseTimer - zone " + Number);

            lock (timerLock)
            {
                if (stateTimer != null)
                {
                    stateTimer.Dispose();
                    stateTimer = null;
                }
            }
        }

        #endregion
    }
}
