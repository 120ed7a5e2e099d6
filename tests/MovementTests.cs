/*
 * Drives the EZMovement panel on the UiThread against a board process. While the panel's own
 * TALBEREL is unconnected, a click only recolours a button. After a connected instance is
 * assigned, button clicks and key events on its "rmov" control each send a BV4113 movement line
 * and set the current direction. The key steps check that a second key is ignored while the robot
 * moves and that a key release stops it.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using TALBEREL;
using Talberel = TALBEREL.TALBEREL;

namespace Tests
{
    public class MovementTests
    {
        /// <summary>
        /// OnKeyDown and OnKeyUp are protected members of Control, so they are called through
        /// reflection. This delivers the key without the window needing focus.
        /// </summary>
        private static void Key(Control box, string handler, Keys key)
        {
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(key) });
        }

        [Fact]
        public void PanelButtonsAndKeysDriveTheRobot()
        {
            UiThread.Run(() =>
            {
                int port = StandIn.FreePort();
                using (var board = new StandIn("Controller.exe", port.ToString()))
                using (var form = new Form())
                {
                    var panel = new EZMovement();
                    form.Controls.Add(panel);
                    form.Show();
                    // Looks child controls up by name; the cast throws if the named control is not
                    // a Button.
                    Button Button(string name) { return (Button)panel.Controls[name]; }

                    // Its own TALBEREL is not connected: a click changes the direction and sends nothing.
                    Button("button7").PerformClick();
                    Assert.Equal(Color.Green, Button("button7").BackColor);

                    var talberel = new Talberel();
                    talberel.Connect("127.0.0.1", port);
                    // The instance is connected before it is handed to the panel, so later clicks
                    // reach the board.
                    panel.SetTALBEREL = talberel;

                    Button("button3").PerformClick();
                    board.Expect("BV4113 left");
                    Assert.Equal(Movement.MovementDirectionEnum.Left, talberel.Movement.GetCurrentDirection);
                    Assert.Equal(Color.Green, Button("button3").BackColor);
                    Button("button6").PerformClick();
                    board.Expect("BV4113 right");
                    Button("button5").PerformClick();
                    board.Expect("BV4113 reverse");
                    Assert.Equal(Color.Green, Button("button5").BackColor);
                    // Only the button for the current direction stays green; the previous one
                    // returns to SystemColors.Control.
                    Assert.Equal(SystemColors.Control, Button("button6").BackColor);
                    Button("button4").PerformClick();
                    board.Expect("BV4113 stop");
                    // Stop is shown in red, not green.
                    Assert.Equal(Color.Red, Button("button4").BackColor);

                    var keys = panel.Controls["rmov"];
                    Key(keys, "OnKeyDown", Keys.Up);
                    board.Expect("BV4113 forward");
                    Assert.Equal(Movement.MovementDirectionEnum.Forward, talberel.Movement.GetCurrentDirection);
                    // A key pressed while moving is ignored; releasing any key stops.
                    Key(keys, "OnKeyDown", Keys.Left);
                    Assert.Equal(Movement.MovementDirectionEnum.Forward, talberel.Movement.GetCurrentDirection);
                    Key(keys, "OnKeyUp", Keys.Left);
                    board.Expect("BV4113 stop");
                    Assert.Equal(Movement.MovementDirectionEnum.Stop, talberel.Movement.GetCurrentDirection);
                    // Once stopped, a key press is accepted again and starts a new movement.
                    Key(keys, "OnKeyDown", Keys.Right);
                    board.Expect("BV4113 right");
                    // Disconnects before the using blocks kill the board and dispose the form.
                    talberel.Disconnect();
                }
            });
        }
    }
}
