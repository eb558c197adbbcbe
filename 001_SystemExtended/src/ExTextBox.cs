using System;
using System.Drawing;
// Using from System.dll;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
// Using from System.Windows.Forms.dll.
using System.Windows.Forms;

namespace System.Extended {
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Designer("System.Windows.Forms.Design.TextBoxDesigner, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public class ExTextBox : TextBox {
        /// <summary>
        /// Set through SelectAllOnFocus; while true, entering the control selects all text.
        /// </summary>
        private Boolean _selectAllOnFocus;
        /// <summary>
        /// True from OnEnter until the first timer tick, so only a click in that window re-selects
        /// all text.
        /// </summary>
        private Boolean _justFocused;
        private Boolean _checkIfExist;
        private IOType _IOType;
        private Color _doesExist = SystemColors.Window;
        private Color _doesNotExist = Color.IndianRed;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ExTextBox() {
        } // Constructor.

        #region Extra properties.
        /// <summary>
        /// If true when user puts focus on the text box, all text is automatically selected.
        /// </summary>
        [Category("Behavior")]
        [Description("Select all text when focus is given to the control.")]
        [DefaultValue(false)]
        public bool SelectAllOnFocus {
            get {
                return _selectAllOnFocus;
            }

            set {
                _selectAllOnFocus = value;
            }
        } // SelectAllOnFocus.

        /// <summary>
        /// IO category.
        /// If true is automatically checks if file or folder exists.
        /// </summary>
        [Category("IO")]
        [Description("Check if path exists.")]
        [DefaultValue(false)]
        public bool CheckIfExist {
            get {
                return _checkIfExist;
            }

            set {
                _checkIfExist = value;
            }
        } // CheckIfExist.

        /// <summary>
        /// Type of path to expect.
        /// </summary>
        [Category("IO")]
        [Description("Type of path.")]
        [DefaultValue(System.Extended.IOType.File)]
        public IOType IOType {
            get {
                return _IOType;
            }

            set {
                _IOType = value;
            }
        } // IOType.

        /// <summary>
        /// Background colour when path does exist.
        /// </summary>
        [Category("IO")]
        [Description("Background colour when path does exist.")]
        [DefaultValue(typeof(SystemColors), "Window")]
        public Color DoesExist {
            get {
                return _doesExist;
            }

            set {
                _doesExist = value;
            }
        } // DoesExist.

        /// <summary>
        /// Background colour when path does not exist.
        /// </summary>
        [Category("IO")]
        [Description("Background colour when path does not exist.")]
        [DefaultValue(typeof(SystemColors), "IndianRed")]
        public Color DoesNotExist {
            get {
                return _doesNotExist;
            }

            set {
                _doesNotExist = value;
            }
        } // DoesNotExist.
        #endregion

        /// <summary>
        /// On PreviewKeyDown.
        /// </summary>
        /// <param name="e">PreviewKeyDownEventArgs.</param>
        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e) {
            // Add keyboard shortcut for ctrl + A for Select All.
            if (e.Control && e.KeyCode == Keys.A) {
                // Runs before normal key handling, so Ctrl+A selects all even where the native
                // text box would not.
                this.SelectAll();
            }

            // Call base.
            base.OnPreviewKeyDown(e);
        } // OnPreviewKeyDown.

        /// <summary>
        /// On enter (focus) of control.
        /// If _selectAllOnFocus is true, automatically selects all text in control.
        /// </summary>
        /// <param name="e">EventArgs.</param>
        protected override void OnEnter(EventArgs e) {
            // Check if there is to automatically select all text in control.
            if (_selectAllOnFocus) {
                //  Select all text.
                this.SelectAll();

                // Save fact that was just focused.
                _justFocused = true;

                // Create new timer.
                Timer tmrSelectAll = new Timer();

                // Set ticking event and interval.
                tmrSelectAll.Tick += new EventHandler(timer_Tick);
                // The click that gives focus clears the selection after OnEnter runs, so a
                // one-shot timer selects everything again about 100 ms later.
                tmrSelectAll.Interval = 100;

                // Now start the timer.
                tmrSelectAll.Enabled = true;
            } // If select all is true, select all text.

            // Call base.
            base.OnEnter(e);
        } // OnEnter.

        /// <summary>
        /// On timer tick.
        /// First tick is select all.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">EventArgs.</param>
        private void timer_Tick(object sender, EventArgs e) {
            // Select all.
            this.SelectAll();

            // Focus is no longer fresh.
            _justFocused = false;

            // Now dispose of tick.
            ((Timer)sender).Dispose();
        } // timer_Tick.

        /// <summary>
        /// Handle on click event. If this is the first click after the focus event.
        /// Select all text, because Select All would have been deselected after the click event.
        /// </summary>
        protected override void OnClick(EventArgs e) {
            // Check this is the first click after focus event.
            if (_selectAllOnFocus && _justFocused) {
                // Select all.
                this.SelectAll();
            }

            // Call base.
            base.OnClick(e);
        } // OnClick.

        /// <summary>
        /// On text changed.
        /// </summary>
        /// <param name="e">EventArgs.</param>
        protected override void OnTextChanged(EventArgs e) {
            // Check for IO.
            if (_checkIfExist) {
                // Existence depends on path type.
                Boolean pathExists = false;
                // Any IOType value other than File or Directory leaves pathExists false, so the
                // box shows the does-not-exist colour.
                switch (_IOType) {
                    // Check file.
                    case System.Extended.IOType.File:
                        // File.Exists returns false for an empty, invalid or inaccessible path
                        // instead of throwing, so typing never raises from here.
                        pathExists = File.Exists(this.Text);
                        break;

                    // Check directory.
                    case System.Extended.IOType.Directory:
                        pathExists = System.IO.Directory.Exists(this.Text);
                        break;
                } // Switch for _IOType.

                // Show right colour for exists/doesn't exist.
                if (pathExists) {
                    this.BackColor = _doesExist;
                } else {
                    this.BackColor = _doesNotExist;
                }
            }

            // Call base.
            base.OnTextChanged(e);
        } // OnTextChanged.
    }
}
