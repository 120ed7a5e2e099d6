/*
 * Provides a small drive pad in which five buttons and a read-only text box send forward, left,
 * reverse, right and stop commands to the Movement of a TALBEREL instance. After each command the
 * handler calls UpdateStates, which greys all five buttons and then colours the one for the
 * current direction: red for stop, green otherwise. A 250 ms timer repeats that refresh. Arrow
 * keys in the text box start movement only from a stopped state, and releasing any key sends stop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TALBEREL
{
  public class EZMovement : UserControl
  {

    /// <summary>
    /// Designer container that may stay null, which Dispose checks for.
    /// </summary>
    private IContainer components = null;
    private TextBox rmov;
    private Button button6;
    private Button button5;
    private Button button3;
    private Button button7;
    private Button button4;

    /// <summary>
    /// Every handler reads talberel at call time, so a new instance applies from the next click, key or
    /// tick.
    /// </summary>
    public TALBEREL SetTALBEREL
    {
      get
      {
        return this.talberel;
      }
      set
      {
        this.talberel = value;
      }
    }

    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so UpdateStates can change button
    /// colours directly.
    /// </summary>
    Timer t = new Timer();
    
    TALBEREL talberel = new TALBEREL();

    public EZMovement()
    {
      InitializeComponent();

      UpdateStates();

      // Polling every 250 ms keeps the highlight in step when other code sharing this TALBEREL changes
      // direction.
      t.Interval = 250;
      t.Tick += new EventHandler(UpdateStates);
      t.Start();
    }

    /// <summary>
    /// Matches the EventHandler signature so the timer can drive the parameterless refresh.
    /// </summary>
    void UpdateStates(object sender, EventArgs e)
    {
      UpdateStates();
    }

    private void rmov_KeyDown(object sender, KeyEventArgs e)
    {
      // Key-downs are ignored while moving, which drops auto-repeat and any arrow pressed during a
      // held one. For example, holding Up and then pressing Left keeps the direction at forward
      // until KeyUp stops it.
      if (talberel.Movement.GetCurrentDirection != Movement.MovementDirectionEnum.Stop)
        return;

      if (e.KeyCode == Keys.Up)
      {
        button7_Click(this, new EventArgs());
        return;
      }
      else if (e.KeyCode == Keys.Right)
      {
        button2_Click(this, new EventArgs());
        return;
      }
      else if (e.KeyCode == Keys.Down)
      {
        button3_Click(this, new EventArgs());
        return;
      }
      else if (e.KeyCode == Keys.Left)
      {
        button1_Click(this, new EventArgs());
        return;
      }

      // Any non-arrow key pressed while stopped sends an explicit stop.
      button4_Click(this, new EventArgs());
    }

    private void button7_Click(object sender, EventArgs e)
    {
      talberel.Movement.GoForward();
      UpdateStates();
    }

    private void button1_Click(object sender, EventArgs e)
    {
      talberel.Movement.GoLeft();
      UpdateStates();
    }

    private void button3_Click(object sender, EventArgs e)
    {
      talberel.Movement.GoReverse();
      UpdateStates();
    }

    private void button2_Click(object sender, EventArgs e)
    {
      talberel.Movement.GoRight();
      UpdateStates();
    }

    private void button4_Click(object sender, EventArgs e)
    {
      talberel.Movement.GoStop();
      UpdateStates();
    }

    private void UpdateStates()
    {
      button7.BackColor = SystemColors.Control;
      button6.BackColor = SystemColors.Control;
      button5.BackColor = SystemColors.Control;
      button3.BackColor = SystemColors.Control;
      button4.BackColor = SystemColors.Control;

      // Each case colours the button whose Click is wired to that direction in
      // InitializeComponent. For example, Left highlights button3, which calls button1_Click and
      // GoLeft.
      switch (talberel.Movement.GetCurrentDirection)
      {        
        case Movement.MovementDirectionEnum.Stop:
          button4.BackColor = Color.Red;
          break;
        case Movement.MovementDirectionEnum.Forward:
          button7.BackColor = Color.Green;
          break;
        case Movement.MovementDirectionEnum.Right:
          button6.BackColor = Color.Green;
          break;
        case Movement.MovementDirectionEnum.Reverse:
          button5.BackColor = Color.Green;
          break;
        case Movement.MovementDirectionEnum.Left:
          button3.BackColor = Color.Green;
          break;
      }
    }

    private void rmov_KeyUp(object sender, KeyEventArgs e)
    {
      button4_Click(this, new EventArgs());
    }    

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      // The timer is not held in components, so it is disposed here separately.
      if (disposing)
        t.Dispose();

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.rmov = new TextBox();
      this.button6 = new Button();
      this.button5 = new Button();
      this.button3 = new Button();
      this.button7 = new Button();
      this.button4 = new Button();
      this.SuspendLayout();
      // 
      // rmov
      // 
      this.rmov.BackColor = Color.Black;
      this.rmov.Cursor = Cursors.Hand;
      this.rmov.Font = new Font("", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
      this.rmov.ForeColor = Color.White;
      this.rmov.Location = new Point(1, 101);
      this.rmov.Name = "rmov";
      this.rmov.ReadOnly = true;
      this.rmov.Size = new Size(170, 22);
      this.rmov.TabIndex = 15;
      this.rmov.Text = "";
      this.rmov.KeyDown += new KeyEventHandler(this.rmov_KeyDown);
      this.rmov.KeyUp += new KeyEventHandler(this.rmov_KeyUp);
      // 
      // button6
      // 
      this.button6.Location = new Point(124, 35);
      this.button6.Name = "button6";
      this.button6.Size = new Size(26, 23);
      this.button6.TabIndex = 14;
      this.button6.Text = "";
      this.button6.UseVisualStyleBackColor = true;
      this.button6.Click += new EventHandler(this.button2_Click);
      // 
      // button5
      // 
      this.button5.Location = new Point(72, 62);
      this.button5.Name = "button5";
      this.button5.Size = new Size(26, 23);
      this.button5.TabIndex = 13;
      this.button5.Text = "";
      this.button5.UseVisualStyleBackColor = true;
      this.button5.Click += new EventHandler(this.button3_Click);
      // 
      // button3
      // 
      this.button3.Location = new Point(23, 35);
      this.button3.Name = "button3";
      this.button3.Size = new Size(26, 23);
      this.button3.TabIndex = 12;
      this.button3.Text = "";
      this.button3.UseVisualStyleBackColor = true;
      this.button3.Click += new EventHandler(this.button1_Click);
      // 
      // button7
      // 
      this.button7.Location = new Point(72, 4);
      this.button7.Name = "button7";
      this.button7.Size = new Size(26, 23);
      this.button7.TabIndex = 11;
      this.button7.Text = "";
      this.button7.UseVisualStyleBackColor = true;
      this.button7.Click += new EventHandler(this.button7_Click);
      // 
      // button4
      // 
      this.button4.Location = new Point(55, 35);
      this.button4.Name = "button4";
      this.button4.Size = new Size(63, 23);
      this.button4.TabIndex = 10;
      this.button4.Text = "";
      this.button4.UseVisualStyleBackColor = true;
      this.button4.Click += new EventHandler(this.button4_Click);
      // 
      // EZMovement
      // 
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.Controls.Add(this.rmov);
      this.Controls.Add(this.button6);
      this.Controls.Add(this.button5);
      this.Controls.Add(this.button3);
      this.Controls.Add(this.button7);
      this.Controls.Add(this.button4);
      this.Name = "EZMovement";
      this.Size = new Size(174, 129);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
