/*
 * Wraps WinForms controls as visual steps of a test: a read-only text box, a progress bar, any
 * TechUserControl, and a label that can blink. Each class builds its control in the constructor,
 * names it with a prefix plus the caption, exposes it through Control and restores its starting
 * look in ResetVisuals. Setters that may run on a worker thread go through the owning form, using
 * Invoke when InvokeRequired is true and assigning directly otherwise. The label blinks with a
 * thread-pool timer whose ticks are sent back to the form's thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Technolog
{
    public class VSTextBox : VisualStep
    {
        private TextBox textBox;
        /// <summary>
        /// Kept so that ResetVisuals can restore the text given at construction.
        /// </summary>
        private String defaultText; 
        override public Control Control
        {
            get { return textBox; }
        }

        public VSTextBox(Test Owner, Int32 Index, String Caption, Int32 Width, Int32 Height, String InitialText = "")
            : base(Owner, Index, Caption)
        {
            textBox = new TextBox();
            textBox.Name = "vs_textBox_" + Caption;
            textBox.ReadOnly = true;
            textBox.Multiline = true;
            textBox.AutoSize = false;
            textBox.Width = Width;
            textBox.Height = Height;

            // A monospace font at the current size keeps columns of text aligned.
            textBox.Font = new Font(FontFamily.GenericMonospace, textBox.Font.Size);

            textBox.Text = defaultText = InitialText;
        }

        public override void ResetVisuals()
        {
            textBox.Text = defaultText; 
        }

        private void setText(String text)
        {
            textBox.Text = text; 
        }

        public String Text
        {
            get { return textBox.Text; }
            set { 
                // Invoke waits until the form's thread has set the text, so reading Text right
                // afterwards returns the new value.
                if (base.OwnerTest.OwnerSet.OwnerForm.InvokeRequired)
                    base.OwnerTest.OwnerSet.OwnerForm.Invoke(new Action<String>(setText), value);
                else
                    setText(value); 
            }
        }
        /// <summary>
        /// Marks the step active before showing the new text.
        /// </summary>
        public void Activate(String newText)
        {
            Active = true; 
            Text = newText;
        }
    }

    public class VSProgressBar : VisualStep
    {
        private ProgressBar progressBar;
        /// <summary>
        /// The last value written to the bar. -1 lies below the default minimum of 0, so the first
        /// value, even 0, is always written.
        /// </summary>
        private int currProgress = -1;

        public VSProgressBar(Test Owner, Int32 Index, String Caption)
            : base(Owner, Index, Caption)
        {
            progressBar = new ProgressBar(); 
            progressBar.Name = "vs_progress_" + Caption;
        }

        public override void ResetVisuals()
        {            
            Progress = 0;
        }

        private void setProgress(int progress)
        {
            progressBar.Value = progress; 
            currProgress = progress; 
        }

        public int Progress
        {
            get { return progressBar.Value; }
            set
            {
                // Out-of-range values are clamped instead of raising an error: with the default 0
                // to 100, 150 becomes 100 and -5 becomes 0.
                if (value > progressBar.Maximum) 
                {
                    value = progressBar.Maximum;
                } else if (value < progressBar.Minimum)
                {
                    value = progressBar.Minimum; 
                }

                // A value equal to the last one written skips the cross-thread Invoke.
                if (value != currProgress)
                {
                    if (base.OwnerTest.OwnerSet.OwnerForm.InvokeRequired)
                        base.OwnerTest.OwnerSet.OwnerForm.Invoke(
                            new Action<int>(setProgress), value);
                    else
                        setProgress(value);
                }
            }
        }

        override public Control Control
        {
            get { return progressBar; }
        }
    }

    public class VSUserControl : VisualStep
    {
        private TechUserControl ctl;
        /// <summary>
        /// Read-only after construction; it defaults to Fixed.
        /// </summary>
        public readonly UserControlHeightMode HeightMode;

        public VSUserControl(
            Test Owner, 
            Int32 Index, 
            String Caption,
            TechUserControl userControl,
            UserControlHeightMode heightMode = UserControlHeightMode.Fixed)
            : base(Owner, Index, Caption)
        {
            ctl = userControl;
            // AutoSize is turned off so the control keeps the size given to it.
            ctl.AutoSize = false;
            ctl.Name = "vs_frame_" + Caption;
            HeightMode = heightMode;
        }

        public override void ResetVisuals()
        {
            // The reset is left to the user control itself.
            ctl.ResetVisuals(); 
        }

        override public Control Control
        {
            get { return ctl; }
        }

    }

    public class VSLabel : VisualStep
    {
        private Label label;
        private System.Threading.Timer timer;
        private Color defColor;
        private String defaultText;
        /// <summary>
        /// Counts timer ticks while blinking. It is not reset when blinking stops, so a new blink
        /// continues from the same point in the cycle.
        /// </summary>
        private int blinkCtr;
        private bool blinking;

        override public Control Control
        {
            get { return label; }
        }

        public VSLabel(Test Owner, Int32 Index, String Caption, String InitialText = "")
            : base(Owner, Index, Caption)
        {
            label = new Label();
            label.Name = "vs_label_" + Caption;
            label.AutoSize = true; 
            label.Text = defaultText = InitialText;
            defColor = label.ForeColor;            
            // Created with no due time, so it does not fire until Blinking calls Change.
            timer = new System.Threading.Timer(new TimerCallback(Timer_Tick));
        }

        public override void ResetVisuals()
        {
            label.Text = defaultText;
            label.ForeColor = defColor;
            // Stops the timer and restores the default colour.
            Blinking = false;
        }

        private void Timer_Tick(Object arg)
        {
            // The timer calls back on a thread-pool thread, so the tick is passed on to the
            // form's thread; there a tick that comes after blinking has stopped changes nothing.
            if (base.OwnerTest.OwnerSet.OwnerForm.InvokeRequired)
            {
                base.OwnerTest.OwnerSet.OwnerForm.BeginInvoke(new TimerCallback(Timer_Tick), arg);
                return;
            }
            if (!blinking)
                return;
            // With a 100 ms period, one cycle is 20 ticks, or 2 s. Ticks 0 to 6 of each cycle show
            // red and ticks 7 to 19 show ControlText. Each check compares against defColor, so the
            // colour is assigned only when it changes, not on every tick.
            if (blinkCtr % 20 > 6 && label.ForeColor != defColor)
                label.ForeColor = SystemColors.ControlText;

            if (blinkCtr % 20 <= 6 && label.ForeColor == defColor)
                label.ForeColor = Color.Red;

            blinkCtr++;
        }

        private void setText(String text)
        {
            label.Text = text; 
        }

        public String Text
        {
            get { return label.Text; }
            set {
                if (base.OwnerTest.OwnerSet.OwnerForm.InvokeRequired)
                    base.OwnerTest.OwnerSet.OwnerForm.Invoke(new Action<String>(setText), value); 
                else 
                    setText(value); 
            }
        }

        public void Activate(String newText)
        {
            Active = true; 
            Text = newText;
        }

        public bool Blinking
        {
            get { return blinking;  }
            internal set 
            { 
                blinking = value;
                if (blinking)
                {
                    // Fires at once, then every 100 ms.
                    timer.Change(0, 100);                    
                }
                else
                {
                    // An infinite due time and period stop the timer.
                    timer.Change(Timeout.Infinite, Timeout.Infinite); 
                }
                // The default colour is restored after the timer is stopped, on the form's thread
                // after the ticks already passed there, so the label does not stay red.
                if (!blinking)
                {
                    if (base.OwnerTest.OwnerSet.OwnerForm.InvokeRequired)
                        base.OwnerTest.OwnerSet.OwnerForm.Invoke(new Action(() => label.ForeColor = defColor));
                    else
                        label.ForeColor = defColor;
                }
            }
        }
    }
}
