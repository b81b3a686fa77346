/*
 * Drives a USB HID controller from a WinForms window. device_find_timer, every 500 ms, tries to
 * open the device and shows the latest voltage text. form_update_timer, every 50 ms, sends a read
 * request and fills the read-only boxes from the answer. The ЗАПИСЬ button packs the masked boxes,
 * check boxes and numeric box into a write request that uses the same byte layout. pl_hid_opened
 * and pl_hid_handle are the shared connection state: OpenHidDevice sets them, CloseHidDevice
 * clears them after a failed transfer, and each I/O path checks the flag before touching the
 * handle.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace kontroller_vc2008
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Handle from CreateFile; it is non-null only while pl_hid_opened is true, and
        /// CloseHidDevice closes it and resets it.
        /// </summary>
        private unsafe void* pl_hid_handle;
        private bool pl_hid_opened;

        /// <summary>
        /// Built by the 50 ms read tick but copied into the voltage boxes only by the 500 ms tick,
        /// so the voltage display refreshes at the slower rate.
        /// </summary>
        private String akb_vol_str;
        private String uout_vol_str;
        private TextBox uout_volt_textBox;
        private Label label11;
        /// <summary>
        /// True until the first successful read after a connection, when the firmware version byte
        /// is checked once.
        /// </summary>
        private bool check_firm_vers;
        private TextBox vkl_akb_min_textBox;
        private MaskedTextBox vkl_akb_min_maskedTextBox;
        private Label label12;
        private TextBox r_out_delay_textBox;
        private MaskedTextBox r_out_delay_maskedTextBox;
        private Label label13;
        private TextBox sleep_mode_textBox;
        private CheckBox sleep_mode_checkBox;
        private Label label14;
        private NumericUpDown routOff_numericUpDown;
        private CheckBox routOff_checkBox;
        private byte firmware_ver;
        private FlowLayoutPanel flowLayoutPanel2;
        private FlowLayoutPanel flowLayoutPanel1;
        private ToolTip interface_toolTip;
        private GroupBox groupBox3;
        private TextBox pic_state_textBox;
        private Label label10;
        private Timer device_find_timer;
        private Timer form_update_timer;
        private Label StatusBox_lbl;
        private PictureBox off_pictureBox;
        private PictureBox on_pictureBox;
        private CheckBox check_psu_on_checkBox;
        private Button zapis_button;
        private Label label1;
        private TextBox acc_on_ro_textBox;
        private TextBox acc_off_ro_textBox;
        private Label label2;
        private MaskedTextBox acc_on_maskedTextBox;
        private MaskedTextBox acc_off_maskedTextBox;
        private Label label3;
        private TextBox os_load_time_textBox;
        private MaskedTextBox os_load_time_maskedTextBox;
        private Label label4;
        private TextBox os_shutdown_time_textBox;
        private MaskedTextBox os_shutdown_time_maskedTextBox;
        private Label label5;
        private TextBox akb_min_textBox;
        private MaskedTextBox akb_min_maskedTextBox;
        private Label label6;
        private TextBox vkl_pc_textBox;
        private MaskedTextBox vkl_pc_maskedTextBox;
        private Label label7;
        private TextBox akb_off_textBox;
        private MaskedTextBox akb_off_maskedTextBox;
        private Label label8;
        private TextBox check_psu_on_textBox;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TextBox akb_volt_textBox;
        private Label label9;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The connection fields are set before InitializeComponent, which enables both timers.
        /// </summary>
        public unsafe Form1()
        {
            pl_hid_handle = null;
            pl_hid_opened = false;

            check_firm_vers = true;

            InitializeComponent();
        }

        /// <summary>
        /// Each setting has a read-only box in flowLayoutPanel2 showing the device's stored value
        /// and an editable control in flowLayoutPanel1, both added in the same order so the rows
        /// line up with their labels. The on and off pictures share one location, and only one is
        /// shown at a time.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.device_find_timer = new System.Windows.Forms.Timer(this.components);
            this.form_update_timer = new System.Windows.Forms.Timer(this.components);
            this.StatusBox_lbl = new System.Windows.Forms.Label();
            this.off_pictureBox = new System.Windows.Forms.PictureBox();
            this.on_pictureBox = new System.Windows.Forms.PictureBox();
            this.check_psu_on_checkBox = new System.Windows.Forms.CheckBox();
            this.zapis_button = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.acc_on_ro_textBox = new System.Windows.Forms.TextBox();
            this.acc_off_ro_textBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.acc_on_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.acc_off_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.os_load_time_textBox = new System.Windows.Forms.TextBox();
            this.os_load_time_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.os_shutdown_time_textBox = new System.Windows.Forms.TextBox();
            this.os_shutdown_time_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.akb_min_textBox = new System.Windows.Forms.TextBox();
            this.akb_min_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.vkl_pc_textBox = new System.Windows.Forms.TextBox();
            this.vkl_pc_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.akb_off_textBox = new System.Windows.Forms.TextBox();
            this.akb_off_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.check_psu_on_textBox = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.routOff_numericUpDown = new System.Windows.Forms.NumericUpDown();
            this.routOff_checkBox = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.r_out_delay_textBox = new System.Windows.Forms.TextBox();
            this.vkl_akb_min_textBox = new System.Windows.Forms.TextBox();
            this.sleep_mode_textBox = new System.Windows.Forms.TextBox();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.r_out_delay_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.vkl_akb_min_maskedTextBox = new System.Windows.Forms.MaskedTextBox();
            this.sleep_mode_checkBox = new System.Windows.Forms.CheckBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.uout_volt_textBox = new System.Windows.Forms.TextBox();
            this.akb_volt_textBox = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.interface_toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.pic_state_textBox = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.off_pictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.on_pictureBox)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.routOff_numericUpDown)).BeginInit();
            this.flowLayoutPanel2.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();

            // device_find_timer
            this.device_find_timer.Enabled = true;
            this.device_find_timer.Interval = 500;
            this.device_find_timer.Tick += new System.EventHandler(this.device_find_timer_Tick);

            this.form_update_timer.Enabled = true;
            this.form_update_timer.Interval = 50;
            this.form_update_timer.Tick += new System.EventHandler(this.form_update_timer_Tick);

            this.StatusBox_lbl.AutoSize = true;
            this.StatusBox_lbl.Location = new System.Drawing.Point(12, 18);
            this.StatusBox_lbl.Name = "StatusBox_lbl";
            this.StatusBox_lbl.Size = new System.Drawing.Size(107, 13);
            this.StatusBox_lbl.TabIndex = 1;
            this.StatusBox_lbl.Text = "Статус устройства :";

            this.off_pictureBox.Image = (System.Drawing.Image)resources.GetObject("off_pictureBox.Image");
            this.off_pictureBox.InitialImage = (System.Drawing.Image)resources.GetObject("off_pictureBox.InitialImage");
            this.off_pictureBox.Location = new System.Drawing.Point(125, 8);
            this.off_pictureBox.Name = "off_pictureBox";
            this.off_pictureBox.Size = new System.Drawing.Size(32, 32);
            this.off_pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.off_pictureBox.TabIndex = 18;
            this.off_pictureBox.TabStop = false;

            this.on_pictureBox.Image = (System.Drawing.Image)resources.GetObject("on_pictureBox.Image");
            this.on_pictureBox.Location = new System.Drawing.Point(125, 8);
            this.on_pictureBox.Name = "on_pictureBox";
            this.on_pictureBox.Size = new System.Drawing.Size(32, 32);
            this.on_pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.on_pictureBox.TabIndex = 19;
            this.on_pictureBox.TabStop = false;
            this.on_pictureBox.Visible = false;

            this.check_psu_on_checkBox.AutoSize = true;
            this.check_psu_on_checkBox.Location = new System.Drawing.Point(3, 213);
            this.check_psu_on_checkBox.Margin = new System.Windows.Forms.Padding(3, 5, 3, 4);
            this.check_psu_on_checkBox.Name = "check_psu_on_checkBox";
            this.check_psu_on_checkBox.Size = new System.Drawing.Size(76, 17);
            this.check_psu_on_checkBox.TabIndex = 20;
            this.check_psu_on_checkBox.TabStop = false;
            this.check_psu_on_checkBox.Text = "Включено";
            this.check_psu_on_checkBox.UseVisualStyleBackColor = true;
            this.check_psu_on_checkBox.CheckedChanged += new System.EventHandler(this.check_psu_on_checkBox_CheckedChanged);

            this.zapis_button.Location = new System.Drawing.Point(226, 343);
            this.zapis_button.Name = "zapis_button";
            this.zapis_button.Size = new System.Drawing.Size(75, 23);
            this.zapis_button.TabIndex = 21;
            this.zapis_button.TabStop = false;
            this.zapis_button.Text = "ЗАПИСЬ";
            this.zapis_button.UseVisualStyleBackColor = true;
            this.zapis_button.Click += new System.EventHandler(this.zapis_button_Click);

            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(88, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(83, 13);
            this.label1.TabIndex = 22;
            this.label1.Text = "ACC ON Delay :";
            this.interface_toolTip.SetToolTip(this.label1, "Задержка включения по ACC");

            this.acc_on_ro_textBox.Location = new System.Drawing.Point(3, 3);
            this.acc_on_ro_textBox.Name = "acc_on_ro_textBox";
            this.acc_on_ro_textBox.ReadOnly = true;
            this.acc_on_ro_textBox.Size = new System.Drawing.Size(40, 20);
            this.acc_on_ro_textBox.TabIndex = 23;
            this.acc_on_ro_textBox.TabStop = false;

            this.acc_off_ro_textBox.Location = new System.Drawing.Point(3, 133);
            this.acc_off_ro_textBox.Name = "acc_off_ro_textBox";
            this.acc_off_ro_textBox.ReadOnly = true;
            this.acc_off_ro_textBox.Size = new System.Drawing.Size(40, 20);
            this.acc_off_ro_textBox.TabIndex = 26;
            this.acc_off_ro_textBox.TabStop = false;

            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(84, 157);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(87, 13);
            this.label2.TabIndex = 25;
            this.label2.Text = "ACC OFF Delay :";
            this.interface_toolTip.SetToolTip(this.label2, "Задержка выключения по АСС");

            this.acc_on_maskedTextBox.Location = new System.Drawing.Point(3, 3);
            this.acc_on_maskedTextBox.Mask = "000";
            this.acc_on_maskedTextBox.Name = "acc_on_maskedTextBox";
            this.acc_on_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.acc_on_maskedTextBox.TabIndex = 27;
            this.acc_on_maskedTextBox.TabStop = false;
            this.acc_on_maskedTextBox.Text = "2";

            this.acc_off_maskedTextBox.Location = new System.Drawing.Point(3, 133);
            this.acc_off_maskedTextBox.Mask = "00000";
            this.acc_off_maskedTextBox.Name = "acc_off_maskedTextBox";
            this.acc_off_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.acc_off_maskedTextBox.TabIndex = 28;
            this.acc_off_maskedTextBox.TabStop = false;
            this.acc_off_maskedTextBox.Text = "5";

            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(52, 105);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(119, 13);
            this.label3.TabIndex = 29;
            this.label3.Text = "OS LOAD TIME Delay :";
            this.interface_toolTip.SetToolTip(this.label3, "Время загрузки ОС");

            this.os_load_time_textBox.Location = new System.Drawing.Point(3, 81);
            this.os_load_time_textBox.Name = "os_load_time_textBox";
            this.os_load_time_textBox.ReadOnly = true;
            this.os_load_time_textBox.Size = new System.Drawing.Size(40, 20);
            this.os_load_time_textBox.TabIndex = 30;
            this.os_load_time_textBox.TabStop = false;

            this.os_load_time_maskedTextBox.Location = new System.Drawing.Point(3, 81);
            this.os_load_time_maskedTextBox.Mask = "000";
            this.os_load_time_maskedTextBox.Name = "os_load_time_maskedTextBox";
            this.os_load_time_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.os_load_time_maskedTextBox.TabIndex = 31;
            this.os_load_time_maskedTextBox.TabStop = false;
            this.os_load_time_maskedTextBox.Text = "30";

            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(16, 183);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(155, 13);
            this.label4.TabIndex = 32;
            this.label4.Text = "OS SHUTDOWN TIME Delay :";
            this.interface_toolTip.SetToolTip(this.label4, "Время выключения ОС (задержка перед выключением реле)");

            this.os_shutdown_time_textBox.Location = new System.Drawing.Point(3, 159);
            this.os_shutdown_time_textBox.Name = "os_shutdown_time_textBox";
            this.os_shutdown_time_textBox.ReadOnly = true;
            this.os_shutdown_time_textBox.Size = new System.Drawing.Size(40, 20);
            this.os_shutdown_time_textBox.TabIndex = 33;
            this.os_shutdown_time_textBox.TabStop = false;

            this.os_shutdown_time_maskedTextBox.Location = new System.Drawing.Point(3, 159);
            this.os_shutdown_time_maskedTextBox.Mask = "000";
            this.os_shutdown_time_maskedTextBox.Name = "os_shutdown_time_maskedTextBox";
            this.os_shutdown_time_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.os_shutdown_time_maskedTextBox.TabIndex = 34;
            this.os_shutdown_time_maskedTextBox.TabStop = false;
            this.os_shutdown_time_maskedTextBox.Text = "55";

            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(118, 209);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 13);
            this.label5.TabIndex = 35;
            this.label5.Text = "AKB min :";
            this.interface_toolTip.SetToolTip(this.label5, "Минимально допустимое напряжение на АКБ");

            this.akb_min_textBox.Location = new System.Drawing.Point(3, 185);
            this.akb_min_textBox.Name = "akb_min_textBox";
            this.akb_min_textBox.ReadOnly = true;
            this.akb_min_textBox.Size = new System.Drawing.Size(40, 20);
            this.akb_min_textBox.TabIndex = 36;
            this.akb_min_textBox.TabStop = false;

            this.akb_min_maskedTextBox.Location = new System.Drawing.Point(3, 185);
            this.akb_min_maskedTextBox.Mask = "00.0";
            this.akb_min_maskedTextBox.Name = "akb_min_maskedTextBox";
            this.akb_min_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.akb_min_maskedTextBox.TabIndex = 37;
            this.akb_min_maskedTextBox.TabStop = false;
            this.akb_min_maskedTextBox.Text = "115";

            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(91, 53);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(80, 13);
            this.label6.TabIndex = 38;
            this.label6.Text = "VKL PC Delay :";
            this.interface_toolTip.SetToolTip(this.label6, "Задержка включения компьютера после включения реле");

            this.vkl_pc_textBox.Location = new System.Drawing.Point(3, 29);
            this.vkl_pc_textBox.Name = "vkl_pc_textBox";
            this.vkl_pc_textBox.ReadOnly = true;
            this.vkl_pc_textBox.Size = new System.Drawing.Size(40, 20);
            this.vkl_pc_textBox.TabIndex = 39;
            this.vkl_pc_textBox.TabStop = false;

            this.vkl_pc_maskedTextBox.Location = new System.Drawing.Point(3, 29);
            this.vkl_pc_maskedTextBox.Mask = "000";
            this.vkl_pc_maskedTextBox.Name = "vkl_pc_maskedTextBox";
            this.vkl_pc_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.vkl_pc_maskedTextBox.TabIndex = 40;
            this.vkl_pc_maskedTextBox.TabStop = false;
            this.vkl_pc_maskedTextBox.Text = "3";
            this.vkl_pc_maskedTextBox.MaskInputRejected += new System.Windows.Forms.MaskInputRejectedEventHandler(this.vkl_pc_maskedTextBox_MaskInputRejected);

            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(84, 131);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(87, 13);
            this.label7.TabIndex = 41;
            this.label7.Text = "AKB OFF Delay :";
            this.interface_toolTip.SetToolTip(this.label7, "Максимально допустимое время низкого уровня АКБ перед выключенем");

            this.akb_off_textBox.Location = new System.Drawing.Point(3, 107);
            this.akb_off_textBox.Name = "akb_off_textBox";
            this.akb_off_textBox.ReadOnly = true;
            this.akb_off_textBox.Size = new System.Drawing.Size(40, 20);
            this.akb_off_textBox.TabIndex = 42;
            this.akb_off_textBox.TabStop = false;

            this.akb_off_maskedTextBox.Location = new System.Drawing.Point(3, 107);
            this.akb_off_maskedTextBox.Mask = "000";
            this.akb_off_maskedTextBox.Name = "akb_off_maskedTextBox";
            this.akb_off_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.akb_off_maskedTextBox.TabIndex = 43;
            this.akb_off_maskedTextBox.TabStop = false;
            this.akb_off_maskedTextBox.Text = "10";

            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(88, 235);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(83, 13);
            this.label8.TabIndex = 44;
            this.label8.Text = "Check PC_ON :";
            this.interface_toolTip.SetToolTip(this.label8, "Проверка сигнала +5В с USB");

            this.check_psu_on_textBox.Location = new System.Drawing.Point(3, 211);
            this.check_psu_on_textBox.Name = "check_psu_on_textBox";
            this.check_psu_on_textBox.ReadOnly = true;
            this.check_psu_on_textBox.Size = new System.Drawing.Size(40, 20);
            this.check_psu_on_textBox.TabIndex = 45;
            this.check_psu_on_textBox.TabStop = false;

            this.groupBox1.Controls.Add(this.routOff_numericUpDown);
            this.groupBox1.Controls.Add(this.routOff_checkBox);
            this.groupBox1.Controls.Add(this.flowLayoutPanel2);
            this.groupBox1.Controls.Add(this.flowLayoutPanel1);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.zapis_button);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Location = new System.Drawing.Point(12, 46);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(309, 373);
            this.groupBox1.TabIndex = 46;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Конфигурация";

            // 
            // routOff_numericUpDown
            // 
            this.routOff_numericUpDown.Increment = new decimal(new int[] {5, 0, 0, 0});
            this.routOff_numericUpDown.Location = new System.Drawing.Point(226, 317);
            this.routOff_numericUpDown.Maximum = new decimal(new int[] {255, 0, 0, 0});
            this.routOff_numericUpDown.Name = "routOff_numericUpDown";
            this.routOff_numericUpDown.Size = new System.Drawing.Size(43, 20);
            this.routOff_numericUpDown.TabIndex = 49;

            this.routOff_checkBox.AutoSize = true;
            this.routOff_checkBox.Location = new System.Drawing.Point(104, 318);
            this.routOff_checkBox.Name = "routOff_checkBox";
            this.routOff_checkBox.Size = new System.Drawing.Size(119, 17);
            this.routOff_checkBox.TabIndex = 49;
            this.routOff_checkBox.Text = "R_OUT OFF Delay:";
            this.interface_toolTip.SetToolTip(this.routOff_checkBox, "Задержка выключения сигнала ROUT (идет параллельно с OS SHUTDOWN TIME)");
            this.routOff_checkBox.UseVisualStyleBackColor = true;

            this.flowLayoutPanel2.AutoSize = true;
            this.flowLayoutPanel2.Controls.Add(this.acc_on_ro_textBox);
            this.flowLayoutPanel2.Controls.Add(this.vkl_pc_textBox);
            this.flowLayoutPanel2.Controls.Add(this.r_out_delay_textBox);
            this.flowLayoutPanel2.Controls.Add(this.os_load_time_textBox);
            this.flowLayoutPanel2.Controls.Add(this.akb_off_textBox);
            this.flowLayoutPanel2.Controls.Add(this.acc_off_ro_textBox);
            this.flowLayoutPanel2.Controls.Add(this.os_shutdown_time_textBox);
            this.flowLayoutPanel2.Controls.Add(this.akb_min_textBox);
            this.flowLayoutPanel2.Controls.Add(this.check_psu_on_textBox);
            this.flowLayoutPanel2.Controls.Add(this.vkl_akb_min_textBox);
            this.flowLayoutPanel2.Controls.Add(this.sleep_mode_textBox);
            this.flowLayoutPanel2.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel2.Location = new System.Drawing.Point(174, 21);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new System.Drawing.Size(46, 290);
            this.flowLayoutPanel2.TabIndex = 49;

            this.r_out_delay_textBox.Location = new System.Drawing.Point(3, 55);
            this.r_out_delay_textBox.Name = "r_out_delay_textBox";
            this.r_out_delay_textBox.ReadOnly = true;
            this.r_out_delay_textBox.Size = new System.Drawing.Size(40, 20);
            this.r_out_delay_textBox.TabIndex = 39;
            this.r_out_delay_textBox.TabStop = false;

            this.vkl_akb_min_textBox.Location = new System.Drawing.Point(3, 237);
            this.vkl_akb_min_textBox.Name = "vkl_akb_min_textBox";
            this.vkl_akb_min_textBox.ReadOnly = true;
            this.vkl_akb_min_textBox.Size = new System.Drawing.Size(40, 20);
            this.vkl_akb_min_textBox.TabIndex = 36;
            this.vkl_akb_min_textBox.TabStop = false;

            this.sleep_mode_textBox.Location = new System.Drawing.Point(3, 263);
            this.sleep_mode_textBox.Name = "sleep_mode_textBox";
            this.sleep_mode_textBox.ReadOnly = true;
            this.sleep_mode_textBox.Size = new System.Drawing.Size(40, 20);
            this.sleep_mode_textBox.TabIndex = 45;
            this.sleep_mode_textBox.TabStop = false;

            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.acc_on_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.vkl_pc_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.r_out_delay_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.os_load_time_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.akb_off_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.acc_off_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.os_shutdown_time_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.akb_min_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.check_psu_on_checkBox);
            this.flowLayoutPanel1.Controls.Add(this.vkl_akb_min_maskedTextBox);
            this.flowLayoutPanel1.Controls.Add(this.sleep_mode_checkBox);
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(223, 21);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(82, 290);
            this.flowLayoutPanel1.TabIndex = 49;

            this.r_out_delay_maskedTextBox.Location = new System.Drawing.Point(3, 55);
            this.r_out_delay_maskedTextBox.Mask = "000";
            this.r_out_delay_maskedTextBox.Name = "r_out_delay_maskedTextBox";
            this.r_out_delay_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.r_out_delay_maskedTextBox.TabIndex = 40;
            this.r_out_delay_maskedTextBox.TabStop = false;
            this.r_out_delay_maskedTextBox.Text = "0";
            this.r_out_delay_maskedTextBox.MaskInputRejected += new System.Windows.Forms.MaskInputRejectedEventHandler(this.vkl_pc_maskedTextBox_MaskInputRejected);

            this.vkl_akb_min_maskedTextBox.Location = new System.Drawing.Point(3, 237);
            this.vkl_akb_min_maskedTextBox.Mask = "00.0";
            this.vkl_akb_min_maskedTextBox.Name = "vkl_akb_min_maskedTextBox";
            this.vkl_akb_min_maskedTextBox.Size = new System.Drawing.Size(40, 20);
            this.vkl_akb_min_maskedTextBox.TabIndex = 37;
            this.vkl_akb_min_maskedTextBox.TabStop = false;
            this.vkl_akb_min_maskedTextBox.Text = "120";

            this.sleep_mode_checkBox.AutoSize = true;
            this.sleep_mode_checkBox.Location = new System.Drawing.Point(3, 265);
            this.sleep_mode_checkBox.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.sleep_mode_checkBox.Name = "sleep_mode_checkBox";
            this.sleep_mode_checkBox.Size = new System.Drawing.Size(76, 17);
            this.sleep_mode_checkBox.TabIndex = 20;
            this.sleep_mode_checkBox.TabStop = false;
            this.sleep_mode_checkBox.Text = "Включено";
            this.sleep_mode_checkBox.UseVisualStyleBackColor = true;
            this.sleep_mode_checkBox.CheckedChanged += new System.EventHandler(this.check_psu_on_checkBox_CheckedChanged);

            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(94, 287);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(77, 13);
            this.label14.TabIndex = 35;
            this.label14.Text = "SLEEP Mode :";
            this.interface_toolTip.SetToolTip(this.label14, "Выключение в режим сна");

            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(95, 261);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(76, 13);
            this.label12.TabIndex = 35;
            this.label12.Text = "VKL AKB min :";
            this.interface_toolTip.SetToolTip(this.label12, "Минимальное напряжение АКБ для включения");

            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(91, 79);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(80, 13);
            this.label13.TabIndex = 41;
            this.label13.Text = "R_OUT Delay :";
            this.interface_toolTip.SetToolTip(this.label13, "Задержка включения перефирии");

            this.groupBox2.Controls.Add(this.uout_volt_textBox);
            this.groupBox2.Controls.Add(this.akb_volt_textBox);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.label9);
            this.groupBox2.Location = new System.Drawing.Point(327, 46);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(138, 79);
            this.groupBox2.TabIndex = 47;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Напряжения";

            this.uout_volt_textBox.Location = new System.Drawing.Point(82, 47);
            this.uout_volt_textBox.Name = "uout_volt_textBox";
            this.uout_volt_textBox.ReadOnly = true;
            this.uout_volt_textBox.Size = new System.Drawing.Size(50, 20);
            this.uout_volt_textBox.TabIndex = 37;
            this.uout_volt_textBox.TabStop = false;
            this.uout_volt_textBox.Text = "0 В";

            this.akb_volt_textBox.Location = new System.Drawing.Point(82, 21);
            this.akb_volt_textBox.Name = "akb_volt_textBox";
            this.akb_volt_textBox.ReadOnly = true;
            this.akb_volt_textBox.Size = new System.Drawing.Size(50, 20);
            this.akb_volt_textBox.TabIndex = 37;
            this.akb_volt_textBox.TabStop = false;
            this.akb_volt_textBox.Text = "0 В";

            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(23, 50);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(53, 13);
            this.label11.TabIndex = 36;
            this.label11.Text = "U_OUT  :";
            this.interface_toolTip.SetToolTip(this.label11, "Выходное напряжение");

            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(39, 24);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(37, 13);
            this.label9.TabIndex = 36;
            this.label9.Text = "АКБ  :";

            this.groupBox3.Controls.Add(this.pic_state_textBox);
            this.groupBox3.Controls.Add(this.label10);
            this.groupBox3.Location = new System.Drawing.Point(327, 131);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(138, 68);
            this.groupBox3.TabIndex = 48;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Debug";

            this.pic_state_textBox.Location = new System.Drawing.Point(6, 36);
            this.pic_state_textBox.Name = "pic_state_textBox";
            this.pic_state_textBox.ReadOnly = true;
            this.pic_state_textBox.Size = new System.Drawing.Size(126, 20);
            this.pic_state_textBox.TabIndex = 1;
            this.pic_state_textBox.TabStop = false;

            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(6, 20);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(48, 13);
            this.label10.TabIndex = 0;
            this.label10.Text = "STATE :";

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(475, 427);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.on_pictureBox);
            this.Controls.Add(this.off_pictureBox);
            this.Controls.Add(this.StatusBox_lbl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "JalteNor NetPower_V4 R4";
            ((System.ComponentModel.ISupportInitialize)(this.off_pictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.on_pictureBox)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.routOff_numericUpDown)).EndInit();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Clears the flag before closing, so the next tick does no I/O, and re-arms the firmware
        /// check for the next connection; it returns true in every case.
        /// </summary>
        private unsafe bool CloseHidDevice()
        {
            pl_hid_opened = false;
            check_firm_vers = true;

            if (pl_hid_handle != null)
            {
                Module1.CloseHandle(pl_hid_handle);
                pl_hid_handle = null;
            }

            return true;
        }

        /// <summary>
        /// Looks for the controller among the present HID interfaces: the first whose device path
        /// names vendor id 04D8 and product id 003F is opened. While nothing is found, or CreateFile
        /// fails, pl_hid_handle stays null and the next call looks again.
        /// </summary>
        private unsafe bool OpenHidDevice()
        {
            // While connected, the 500 ms timer returns here without enumerating devices again.
            if (pl_hid_opened)
                return true;

            // The HID class interface GUID; the flags are DIGCF_PRESENT | DIGCF_DEVICEINTERFACE.
            Guid hid_guid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
            void* dev_info = Module1.SetupDiGetClassDevs(ref hid_guid, null, null, 0x02 | 0x10);
            Module1.SP_DEVICE_INTERFACE_DATA iface = new Module1.SP_DEVICE_INTERFACE_DATA();
            iface.cbSize = (uint)Marshal.SizeOf(iface);

            // SP_DEVICE_INTERFACE_DETAIL_DATA: a DWORD cbSize, then the device path as a TCHAR string.
            byte* detail = stackalloc byte[1024];
            string path = null;
            // Stops at the first matching path or when enumeration reports no more interfaces;
            // index counts interfaces in the list.
            for (uint index = 0; path == null && Module1.SetupDiEnumDeviceInterfaces(dev_info, null, ref hid_guid, index, ref iface); index++)
            {
                *(uint*)detail = (uint)(IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize);
                if (Module1.SetupDiGetDeviceInterfaceDetail(dev_info, ref iface, detail, 1024, null, null))
                {
                    // The path begins after the four-byte cbSize field.
                    string found = Marshal.PtrToStringAuto((IntPtr)(detail + 4));
                    if (found.ToLowerInvariant().Contains("vid_04d8&pid_003f"))
                        path = found;
                }
            }
            // The list is destroyed whether or not a device was found.
            Module1.SetupDiDestroyDeviceInfoList(dev_info);

            if (path != null)
            {
                // GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING.
                void* handle = Module1.CreateFile(path, 0x80000000 | 0x40000000, 0x01 | 0x02, null, 3, 0, null);

                // INVALID_HANDLE_VALUE (-1) is never kept.
                if (handle != (void*)-1)
                {
                    pl_hid_handle = handle;
                    pl_hid_opened = true;
                }
            }

            return pl_hid_opened;
        }

        /// <summary>
        /// Retries opening the device on every tick, which is what reconnects after CloseHidDevice.
        /// </summary>
        private void device_find_timer_Tick(object sender, EventArgs e)
        {
            OpenHidDevice();
            akb_volt_textBox.Text = akb_vol_str;
            uout_volt_textBox.Text = uout_vol_str;
        }

        /// <summary>
        /// Reads the controller every 50 ms. Each report is 65 bytes: byte 0 is the report id (0),
        /// byte 1 the command. The answer to the read request (0x01) holds the firmware version [2],
        /// the state [3], the AKB [4..5] and U_OUT [6..7] voltages and the settings block [8..31].
        /// Numbers are little-endian, times whole seconds, voltages tenths of a volt.
        /// </summary>
        private unsafe void form_update_timer_Tick(object sender, EventArgs e)
        {
            byte[] report = new byte[65];
            uint count;

            // The same buffer carries the request out and the answer back, and ReadFile runs only
            // if WriteFile succeeded. Both calls are synchronous on the UI thread.
            report[1] = 0x01;
            if (pl_hid_opened && !(Module1.WriteFile(pl_hid_handle, report, 65, out count, null)
                                   && Module1.ReadFile(pl_hid_handle, report, 65, out count, null)))
            {
                // The device is gone; device_find_timer looks for it again.
                CloseHidDevice();
            }

            // A failed transfer above has already cleared the flag, so the off picture shows on
            // this same tick.
            on_pictureBox.Visible = pl_hid_opened;
            off_pictureBox.Visible = !pl_hid_opened;
            if (!pl_hid_opened)
                return;

            // Each new connection is checked once: CloseHidDevice sets the flag again. It is cleared
            // before the message, since the timers go on ticking under it.
            if (check_firm_vers)
            {
                firmware_ver = report[2];
                check_firm_vers = false;
                // A mismatch only warns; reading and display go on with the same layout.
                if (firmware_ver != 4)
                    MessageBox.Show("Версия прошивки контроллера " + firmware_ver + " не поддерживается, программа рассчитана на версию 4.");
            }

            pic_state_textBox.Text = report[3].ToString();
            // Example: bytes 4..5 = 7E 00 give 126, shown as "12.6 В".
            akb_vol_str = VoltsText(report, 4, CultureInfo.InvariantCulture) + " В";
            uout_vol_str = VoltsText(report, 6, CultureInfo.InvariantCulture) + " В";

            acc_on_ro_textBox.Text = BitConverter.ToUInt16(report, 8).ToString();
            vkl_pc_textBox.Text = BitConverter.ToUInt16(report, 10).ToString();
            r_out_delay_textBox.Text = BitConverter.ToUInt16(report, 12).ToString();
            os_load_time_textBox.Text = BitConverter.ToUInt16(report, 14).ToString();
            akb_off_textBox.Text = BitConverter.ToUInt16(report, 16).ToString();
            // acc_off alone is four bytes (18..21), matching its five-digit mask, which can exceed
            // 65535.
            acc_off_ro_textBox.Text = BitConverter.ToUInt32(report, 18).ToString();
            os_shutdown_time_textBox.Text = BitConverter.ToUInt16(report, 22).ToString();
            akb_min_textBox.Text = VoltsText(report, 24, CultureInfo.CurrentCulture);
            // Any nonzero byte counts as on.
            check_psu_on_textBox.Text = report[26] != 0 ? "Вкл" : "Выкл";
            vkl_akb_min_textBox.Text = VoltsText(report, 27, CultureInfo.CurrentCulture);
            sleep_mode_textBox.Text = report[29] != 0 ? "Вкл" : "Выкл";
        }

        /// <summary>
        /// Tenths of a volt at report[index] as volts with one decimal: the voltage boxes show
        /// "12.6 В", the settings show the current culture's separator, as the "00.0" masks do.
        /// </summary>
        private static string VoltsText(byte[] report, int index, IFormatProvider culture)
        {
            return (BitConverter.ToUInt16(report, index) / 10.0).ToString("0.0", culture);
        }

        /// <summary>
        /// Sends the write request (0x02) with the settings block, laid out as the read answer has it.
        /// </summary>
        private unsafe void zapis_button_Click(object sender, EventArgs e)
        {
            // The zeroed buffer leaves the report id at 0 and any byte not set below at 0.
            byte[] report = new byte[65];
            uint count;

            if (!pl_hid_opened)
            {
                MessageBox.Show("Устройство не подключено.");
                return;
            }

            // The masked inputs, their labels and their offsets in the report; acc_off alone takes four bytes.
            MaskedTextBox[] inputs = { acc_on_maskedTextBox, vkl_pc_maskedTextBox, r_out_delay_maskedTextBox,
                os_load_time_maskedTextBox, akb_off_maskedTextBox, acc_off_maskedTextBox,
                os_shutdown_time_maskedTextBox, akb_min_maskedTextBox, vkl_akb_min_maskedTextBox };
            Label[] captions = { label1, label6, label13, label3, label7, label2, label4, label5, label12 };
            int[] offsets = { 8, 10, 12, 14, 16, 18, 22, 24, 27 };

            for (int i = 0; i < inputs.Length; i++)
            {
                // An empty box aborts the whole write before anything is sent. Example: the
                // caption "ACC ON Delay :" is trimmed to "ACC ON Delay".
                if (inputs[i].MaskedTextProvider.AssignedEditPositionCount == 0)
                {
                    MessageBox.Show("Не задано значение " + captions[i].Text.TrimEnd(' ', ':') + ".");
                    return;
                }

                // A "00.0" mask holds volts, sent as tenths; its '.' is the current culture's separator.
                decimal value = decimal.Parse(inputs[i].Text.Replace(" ", ""));
                if (inputs[i].Mask == "00.0")
                    value *= 10;
                // Example: an akb_min box reading 11.5 gives 115, written as 73 00 at offset 24;
                // an acc_off box reading 5 gives 05 00 00 00 at 18.
                Array.Copy(BitConverter.GetBytes((uint)value), 0, report, offsets[i], offsets[i] == 18 ? 4 : 2);
            }

            report[1] = 0x02;
            // These flags are bytes, not shorts, which is why offset 27 follows 26 directly.
            report[26] = (byte)(check_psu_on_checkBox.Checked ? 1 : 0);
            report[29] = (byte)(sleep_mode_checkBox.Checked ? 1 : 0);
            // Bytes 30 and 31 are only written; the read path shows nothing for them.
            report[30] = (byte)(routOff_checkBox.Checked ? 1 : 0);
            // The numeric box's maximum of 255 keeps this cast within a byte.
            report[31] = (byte)routOff_numericUpDown.Value;

            // The device sends no answer; the next read shows what it stored.
            if (!Module1.WriteFile(pl_hid_handle, report, 65, out count, null))
                CloseHidDevice();
        }

        /// <summary>
        /// Handles MaskInputRejected for both the vkl_pc and r_out_delay masked boxes and does
        /// nothing.
        /// </summary>
        private void vkl_pc_maskedTextBox_MaskInputRejected(object sender, MaskInputRejectedEventArgs e)
        {

        }

        /// <summary>
        /// Handles CheckedChanged for both the check_psu_on and sleep_mode check boxes and does
        /// nothing; their states are read only when writing.
        /// </summary>
        private void check_psu_on_checkBox_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// On an explicit dispose, the container's timers and tooltip are released first, and the
        /// finally block makes sure the base form is disposed even if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// components holds the two timers and the tooltip created with it in InitializeComponent.
        /// </summary>
        private void DisposeComponents()
        {
            if (components != null)
                components.Dispose();
        }
    }
}
