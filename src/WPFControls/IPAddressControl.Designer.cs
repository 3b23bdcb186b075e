namespace SpinnakerNET.GUI.WPFControls
{
    partial class IPAddressControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private byte ip1 = 0;

        private byte ip2 = 0;

        private byte ip3 = 0;

        private byte ip4 = 0;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtIP1 = new System.Windows.Forms.TextBox();
            this.txtIP2 = new System.Windows.Forms.TextBox();
            this.txtIP3 = new System.Windows.Forms.TextBox();
            this.txtIP4 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtIP1
            // 
            this.txtIP1.Location = new System.Drawing.Point(0, 3);
            this.txtIP1.Name = "txtIP1";
            this.txtIP1.Size = new System.Drawing.Size(45, 20);
            this.txtIP1.TabIndex = 4;
            this.txtIP1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIP1.TextChanged += new System.EventHandler(this.OnTextChange);
            // 
            // txtIP2
            // 
            this.txtIP2.Location = new System.Drawing.Point(56, 3);
            this.txtIP2.Name = "txtIP2";
            this.txtIP2.Size = new System.Drawing.Size(45, 20);
            this.txtIP2.TabIndex = 5;
            this.txtIP2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIP2.TextChanged += new System.EventHandler(this.OnTextChange);
            // 
            // txtIP3
            // 
            this.txtIP3.Location = new System.Drawing.Point(113, 3);
            this.txtIP3.Name = "txtIP3";
            this.txtIP3.Size = new System.Drawing.Size(45, 20);
            this.txtIP3.TabIndex = 6;
            this.txtIP3.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIP3.TextChanged += new System.EventHandler(this.OnTextChange);
            // 
            // txtIP4
            // 
            this.txtIP4.Location = new System.Drawing.Point(168, 3);
            this.txtIP4.Name = "txtIP4";
            this.txtIP4.Size = new System.Drawing.Size(45, 20);
            this.txtIP4.TabIndex = 7;
            this.txtIP4.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIP4.TextChanged += new System.EventHandler(this.OnTextChange);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(42, 1);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(19, 25);
            this.label1.TabIndex = 8;
            this.label1.Text = ".";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(99, 1);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(19, 25);
            this.label2.TabIndex = 9;
            this.label2.Text = ".";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(155, 1);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(19, 25);
            this.label3.TabIndex = 10;
            this.label3.Text = ".";
            // 
            // IPAddressControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtIP4);
            this.Controls.Add(this.txtIP3);
            this.Controls.Add(this.txtIP2);
            this.Controls.Add(this.txtIP1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Name = "IPAddressControl";
            this.Size = new System.Drawing.Size(216, 28);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Initializes the IPAddress control. 
        /// </summary>
        public IPAddressControl()
        {
            // must call this first to load designer code...
            InitializeComponent();

            // trim whitespaces at beginning & end
            this.txtIP1.Text = this.txtIP1.Text.Trim();
            this.txtIP2.Text = this.txtIP2.Text.Trim();
            this.txtIP3.Text = this.txtIP3.Text.Trim();
            this.txtIP4.Text = this.txtIP4.Text.Trim();
        }

        /// <summary>
        /// Gets or sets the IPAdress by means of the IPAddress class in the network space
        /// </summary>
        public System.Net.IPAddress IPAddressInByte
        {
            get
            {
                // Accept whatever input is entered and return it as an IPAddress class litteral

                if (byte.TryParse(txtIP1.Text, out ip1) &&
                    byte.TryParse(txtIP2.Text, out ip2) &&
                    byte.TryParse(txtIP3.Text, out ip3) &&
                    byte.TryParse(txtIP4.Text, out ip4))
                {
                    byte[] bytes = {ip1, ip2, ip3, ip4};
                    return new System.Net.IPAddress(bytes);
                }
                return System.Net.IPAddress.None;
            }
            set
            {
                // Upon initialization the IPAddress class in the network space 
                // is assigned to the control, break it apart into 4 byte addresses
                // then put it the four text boxes
                byte[] ipAddressInBytes = value.GetAddressBytes();
                // now assign each element read in the array to the corresponding fields
                this.txtIP1.Text = ipAddressInBytes[0].ToString();
                this.txtIP2.Text = ipAddressInBytes[1].ToString();
                this.txtIP3.Text = ipAddressInBytes[2].ToString();
                this.txtIP4.Text = ipAddressInBytes[3].ToString();
            }
        }

        /// <summary>
        /// Gets or sets the IP by using a string ip address, using the proper octet notation e.g. 192.168.1.100
        /// </summary>
        public string IPAddressInString
        {
            get
            {
                return this.IPAddressInByte.ToString();
            }

            set
            {
                // when this field is set with a string, assign the four octets to each text box
                try
                {
                    string[] fullIP = value.Split('.');
                    this.txtIP1.Text = fullIP[0];
                    this.txtIP2.Text = fullIP[1];
                    this.txtIP3.Text = fullIP[2];
                    this.txtIP4.Text = fullIP[3];
                }
                catch
                {
                    this.txtIP1.Text = "0";
                    this.txtIP2.Text = "0";
                    this.txtIP3.Text = "0";
                    this.txtIP4.Text = "0";
                }
            }
        }

        private void OnTextChange(object sender, System.EventArgs e)
        {
            // this event handler handles the text changes which occur in the IP address boxes
            int iCurrentBox = 0;
            int temp = 0;
            byte bTemp = 0;

            // determine which of the four boxes sent the event
            if (sender.Equals(this.txtIP1))
                iCurrentBox = 1;
            if (sender.Equals(this.txtIP2))
                iCurrentBox = 2;
            if (sender.Equals(this.txtIP3))
                iCurrentBox = 3;
            if (sender.Equals(this.txtIP4))
                iCurrentBox = 4;

            // now we can run through this case statement to check whether any bad input has been entered
            // or to advance onto the next box
            switch (iCurrentBox)
            {
                case 1:
                    if (!int.TryParse(this.txtIP1.Text, out temp))
                    {
                        this.txtIP1.Text = "0";
                        break;
                    }
                    if (this.txtIP1.Text.Length > 3)
                        this.txtIP1.Text = this.txtIP1.Text.Remove(3);
                    if (this.txtIP1.Text.Length > 0 && temp >= 0)
                    {
                        if (temp > 255)
                        {
                            this.txtIP1.Text = "255";
                            temp = 255;
                        }
                        if (this.txtIP1.Text.Length == 3)
                        {
                            this.txtIP2.SelectAll();
                            this.txtIP2.Focus();
                        }
                        byte.TryParse(this.txtIP1.Text, out bTemp);
                        this.ip1 = bTemp;
                    }
                    break;

                case 2:
                    if (!int.TryParse(this.txtIP2.Text, out temp))
                    {
                        this.txtIP2.Text = "0";
                        break;
                    }
                    if (this.txtIP2.Text.Length > 3)
                        this.txtIP2.Text = this.txtIP2.Text.Remove(3);
                    if (this.txtIP2.Text.Length > 0 && temp >= 0)
                    {
                        if (temp > 255)
                        {
                            this.txtIP2.Text = "255";
                            temp = 255;
                        }
                        if (this.txtIP2.Text.Length == 3)
                        {
                            this.txtIP3.SelectAll();
                            this.txtIP3.Focus();
                        }
                        byte.TryParse(this.txtIP2.Text, out bTemp);
                        this.ip2 = bTemp;
                    }
                    break;

                case 3:
                    if (!int.TryParse(this.txtIP3.Text, out temp))
                    {
                        this.txtIP3.Text = "0";
                        break;
                    }
                    if (this.txtIP3.Text.Length > 3)
                        this.txtIP3.Text = this.txtIP3.Text.Remove(3);
                    if (this.txtIP3.Text.Length > 0 && temp >= 0)
                    {
                        if (temp > 255)
                        {
                            this.txtIP3.Text = "255";
                            temp = 255;
                        }
                        if (this.txtIP3.Text.Length == 3)
                        {
                            this.txtIP4.SelectAll();
                            this.txtIP4.Focus();
                        }
                        byte.TryParse(this.txtIP3.Text, out bTemp);
                        this.ip3 = bTemp;
                    }
                    break;

                case 4:
                    if (!int.TryParse(this.txtIP4.Text, out temp))
                    {
                        this.txtIP4.Text = "0";
                        break;
                    }
                    if (this.txtIP4.Text.Length > 3)
                        this.txtIP4.Text = this.txtIP4.Text.Remove(3);
                    if (this.txtIP4.Text.Length > 0 && temp >= 0)
                    {
                        if (temp > 255)
                        {
                            this.txtIP4.Text = "255";
                            temp = 255;
                        }
                        byte.TryParse(this.txtIP4.Text, out bTemp);
                        this.ip4 = bTemp;
                    }
                    // we're on the last current box, don't need to do anything here
                    break;
            }
        }

        #endregion

        private System.Windows.Forms.TextBox txtIP4;
        private System.Windows.Forms.TextBox txtIP3;
        private System.Windows.Forms.TextBox txtIP2;
        private System.Windows.Forms.TextBox txtIP1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
    }
}
