using System;
using System.Collections.Generic;
using System.Linq;
using TALBEREL.Classes;

namespace TALBEREL
{
    /// <summary>
    /// This AutoPosition Class has been create for managing all your unique AutoPosition Configuration data.
    /// The AutoPosition enables you to manage complex timelines around servo position changes.
    /// 
    /// You use this Library to can easily implement complex position changes in a pre-defined timeline with steps, delays, servo speeds, and more.
    /// When interacting with AutoPosition in your apps, it's important to remember the native TALBEREL servo manager. The AutoPosition works with the
    /// built in servo management functionality and does not replace it.
    /// </summary>
    public class AutoPosition
    {

        /// <summary>
        /// This Event is fired when any TALBEREL AutoPosition ExecAction is Complete
        /// </summary>
        public delegate void OnCompleteHandler();
        /// <summary>
        /// This Event is fired when any TALBEREL AutoPosition ExecAction is Started
        /// </summary>
        public delegate void OnStartActionHandler(AutoPositionAction action);
        /// <summary>
        /// This Event is fired when AutoPosition Frame beings moving.
        /// </summary>
        public delegate void OnStartFrameHandler(AutoPositionFrame frame, AutoPositionActionFrame actionFrame);

        /// <summary>
        /// This Event is fired when any TALBEREL AutoPosition ExecAction is Complete
        /// </summary>
        public event OnCompleteHandler OnComplete;

        /// <summary>
        /// This Event is fired when any TALBEREL AutoPosition ExecAction is Started
        /// </summary>
        public event OnStartActionHandler OnStartAction;

        /// <summary>
        /// This Event is fired when AutoPosition Frame beings moving.
        /// </summary>
        public event OnStartFrameHandler OnStartFrame;

        /// <summary>
        /// This AutoPosition Configuration for this TALBEREL AutoPosition instance.
        /// </summary>
        public AutoPositionConfig Config = new AutoPositionConfig();

        private TALBEREL _talberel;
        private bool _actionRepeat = false;
        System.Threading.Thread t;
        
		public AutoPosition(TALBEREL talberel)
		{
            this._talberel = talberel;
        }
        
        private void StopFrames()
        {
            if (t != null)
                t.Abort();
            t = null;
        }

        private readonly object _locker = new object();
        private void MovementThread(AutoPositionActionFrame[] frames)
        {
            // Only one movement thread runs at a time. The previous thread is aborted first, and
            // its OnComplete still fires.
            StopFrames();
            t = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(StartMovementThread));
            t.Name = "AutoPositionThread";
            // A background thread does not keep the process alive on exit.
            t.IsBackground = true;
            t.Start(frames);
        }
        private void StartMovementThread(object data)
        {
            try
            {
                do
                {
                    var iframes = (AutoPositionActionFrame[])data;
                    if (iframes.Length == 0)
                        return;
                    foreach (var f in iframes)
                    {
                        var frame = Config.GetFrameByGUID(f.FrameGUID);

                        if (OnStartFrame != null)
                            OnStartFrame.Invoke(frame, f);

                        // A delay frame only waits for its Delay and moves no servos.
                        if (frame.GUID.Equals(AutoPositionFrame.DELAY_FRAME_GUID, StringComparison.InvariantCultureIgnoreCase))
                        {
                            System.Threading.Thread.Sleep(f.Delay);
                        }
                        else
                        {
                            int stepsCount = 0;
                            List<decimal> steps = new List<decimal>();
                            List<decimal> orgPos = new List<decimal>();

                            // A negative speed leaves the servo speeds as they already are.
                            if (f.ServoSpeed >= 0)
                            {
                                foreach (var servo in Config.Servos)
                                    _talberel.Servo.SetServoSpeed(servo, f.ServoSpeed);
                            }

                            // Positions are matched to Config.Servos by index, so a frame may not
                            // hold more positions than there are servos.
                            for (int i = 0; i < frame.Positions.Length; i++)
                            {
                                var curPos = _talberel.Servo.GetServoPosition(Config.Servos[i]);
                                stepsCount = GetMaxStepCount(frame.Positions[i], curPos, stepsCount);
                            }
                            // Zero means every servo is already at its target, so nothing is
                            // written for this frame.
                            if (stepsCount != 0)
                            {
                                for (int s = 0; s < frame.Positions.Length; s++)
                                {
                                    int curPos = _talberel.Servo.GetServoPosition(Config.Servos[s]);
                                    // Each servo moves its distance divided by the largest
                                    // distance, so all servos arrive together. For example, servo
                                    // A going 10 to 50 and servo B going 90 to 70 give stepsCount
                                    // 40, steps of 1 and 0.5.
                                    var step = Math.Abs((decimal)frame.Positions[s] - curPos) / (decimal)stepsCount;
                                    steps.Add(step);
                                    orgPos.Add(curPos);
                                }
                                // A frame step larger than the whole move is reduced to it, so the
                                // move becomes one jump from start to target.
                                int thisSteps = f.Steps;
                                if (thisSteps > stepsCount)
                                    thisSteps = stepsCount;

                                // i counts position units along the largest move. The first write
                                // is at i = 0, the current pose, and the last is at stepsCount.
                                // With stepsCount 40 and thisSteps 15, i takes 0, 15, 30, 40.
                                for (int i = 0; i <= stepsCount; )
                                {
                                    
                                    List<ServoItem> si = new List<ServoItem>();
                                    for (int s = 0; s < frame.Positions.Length; s++)
                                    {
                                        decimal newPos = new decimal(0);
                                        if (orgPos[s] < frame.Positions[s])
                                            newPos = orgPos[s] + (steps[s] * (decimal)i);
                                        else
                                            newPos = orgPos[s] - (steps[s] * (decimal)i);
                                        // Fractional positions are kept in decimal and only
                                        // truncated here. At i = 10 in the example above, A is
                                        // written as 20 and B as 85.
                                        si.Add(new ServoItem(Config.Servos[s], (int)newPos));
                                    }
                                    
                                    // Losing the connection ends the whole run, and OnComplete
                                    // still fires from the finally block.
                                    if (!_talberel.IsConnected)
                                        return;
                                    _talberel.Servo.SetServoPosition(si.ToArray());
                                    if (f.Delay > 0)
                                        System.Threading.Thread.Sleep(f.Delay);

                                    if (i == stepsCount)
                                        break;
                                    // The last increment is clamped so the final write lands
                                    // exactly on the target rather than short of it.
                                    if (i + thisSteps > stepsCount)
                                        i = stepsCount;
                                    else
                                        i += thisSteps;
                                }
                            }
                        }
                    }
                } while (this._actionRepeat);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Do nothing
            }
            catch (Exception ex)
            {
                _talberel.Log(false, "An EZ-B Autoposition Error Occurred.  Message = {0}", ex);
            }
            finally
            {
                // This runs on the worker thread after a normal end, an empty frame list, an error
                // or an abort by Stop. Handlers that touch Windows Forms controls must marshal to
                // the UI thread.
                if (OnComplete != null)
                    OnComplete.Invoke();
            }
        }

        /// <summary>
        /// This called stops all running function in the AutoPosition library.
        /// </summary>
        public void Stop()
        {
            lock (_locker)
            {
                StopFrames();
            }
        }

        /// <summary>
        /// This will Move a Frame in the AutoPosition library
        /// </summary>
        /// <param name="frameGUID">The FrameGuid of the Frame which you wish to move.  The FrameGuid is set when you create the frame.</param>
        public void MoveImmediate(string frameGUID)
        {
            // Positions are written at once with no steps or delays. A sequence already running is
            // not stopped and keeps writing.
            var frame = Config.GetFrameByGUID(frameGUID);

            for (int i = 0; i < frame.Positions.Length; i++)
                _talberel.Servo.SetServoPosition(Config.Servos[i], frame.Positions[i]);
        }

        /// <summary>
        /// This returns the larger of this servo's distance and the maximum found so far.
        /// </summary>
        private int GetMaxStepCount(int servoPos, int eyePos, int stepCount)
        {
            int val = Math.Abs(servoPos - eyePos);
            if (val > stepCount)
                return val;
            return stepCount;
        }

        /// <summary>
        /// This will move all servos to the target position
        /// </summary>
        /// <param name="frameGUID">The Frame GUID you wish to move to</param>
        /// <param name="delay">Delays in milliseconds between each movement step</param>
        /// <param name="steps">The number of steps you wish to use when moving</param>
        /// <param name="servoSpeed">Set the desired default servo speed for the movement</param>
        public void MoveToFrame(string frameGUID, int delay, int steps, int servoSpeed)
        {
            lock (_locker)
            {
                var actionfs = new AutoPositionActionFrame[]{ 
                    new AutoPositionActionFrame(frameGUID, delay, steps, servoSpeed),
                };
                // A single frame moves once, even after a repeating action.
                this._actionRepeat = false;
                MovementThread(actionfs);
            }
        }

        /// <summary>
        /// This will run the requested TALBEREL AutoPosition action locally on the device.
        /// </summary>
        /// <param name="actionGuid">The AutoPosition action guid you wish to execute.  This can be found in the AutoPosition Config</param>
        public void ExecAction(string actionGuid)
        {
            lock (_locker)
            {
                AutoPositionAction action = Config.GetActionByGUID(actionGuid);
                // This is raised on the caller's thread before the previous run is aborted. The
                // old run's OnComplete can therefore arrive after this event.
                if (OnStartAction != null)
                    OnStartAction.Invoke(action);
                // The worker reads this flag after each full pass, so clearing it lets a repeating
                // action finish its current pass.
                this._actionRepeat = action.Repeats;
                MovementThread(action.Frames);
            }
        }

        /// <summary>
        /// This will run the requested TALBEREL AutoPosition action locally on the device.
        /// </summary>
        /// <param name="actionType">The AutoPosition action type you wish to execute.</param>
        public void ExecAction(AutoPositionAction.ActionTypeEnum actionType)
        {
            lock (_locker)
            {
                AutoPositionAction action = Config.GetActionByType(actionType);
                if (OnStartAction != null)
                    OnStartAction.Invoke(action);
                this._actionRepeat = action.Repeats;
                MovementThread(action.Frames);
            }
        }

        /// <summary>
        /// This call will dispose of this instance of the AutoPosition.
        /// </summary>
        public void Dispose()
        {
            // Handlers are cleared before stopping so the aborted thread's finally block finds no
            // OnComplete handler to call.
            OnComplete = null;
            OnStartAction = null;
            OnStartFrame = null;
            this.Stop();
        }

    }
}
