using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using kontroller_vc2008;
using Xunit;

// Form1 as the program runs it, with the stand-in device of stubs/: its timers tick and its
// button is pressed as Windows Forms would do it. Firmware 4 throughout, so no message box waits.
public class Form1Tests : IDisposable
{
    const string Device = "fw=4\nstate=3\nakb=126\nuout=121\nacc_on=2\nvkl_pc=3\nr_out=1\nos_load=30\nakb_off=10\n"
        + "acc_off=12345\nos_shutdown=55\nakb_min=115\ncheck_psu_on=1\nvkl_akb_min=120\nsleep_mode=0\n";

    readonly string device_file = Path.GetTempFileName();
    readonly Form1 form;

    public Form1Tests()
    {
        File.Delete(device_file);
        Environment.SetEnvironmentVariable("HID_DEVICE_FILE", device_file);
        // A culture whose decimal separator is not '.': the masks and the settings follow it, the voltages do not.
        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
        form = new Form1();
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        File.Delete(device_file);
    }

    T Field<T>(string name)
    {
        return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    string Text(string name)
    {
        return Field<Control>(name).Text;
    }

    void Tick(string timer)
    {
        typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Timer>(timer), new object[] { EventArgs.Empty });
    }

    void Ticks()
    {
        Tick("device_find_timer");
        Tick("form_update_timer");
        Tick("device_find_timer");
    }

    [Fact]
    public void Opens_the_controller_only_while_it_is_plugged_in()
    {
        Ticks();
        Assert.False(Field<bool>("pl_hid_opened"));
        Assert.True(Field<PictureBox>("off_pictureBox").Visible);

        File.WriteAllText(device_file, Device);
        Tick("device_find_timer");
        Assert.True(Field<bool>("pl_hid_opened"));
    }

    [Fact]
    public void Shows_the_readings_until_the_controller_is_pulled_out_and_finds_it_again()
    {
        File.WriteAllText(device_file, Device);
        Ticks();
        Assert.Equal("12.6 В", Text("akb_volt_textBox"));
        Assert.Equal("12.1 В", Text("uout_volt_textBox"));
        Assert.Equal("3", Text("pic_state_textBox"));
        Assert.Equal(new[] { "2", "3", "1", "30", "10", "12345", "55", "11,5", "Вкл", "12,0", "Выкл" },
            Array.ConvertAll(new[] { "acc_on_ro_textBox", "vkl_pc_textBox", "r_out_delay_textBox", "os_load_time_textBox",
                "akb_off_textBox", "acc_off_ro_textBox", "os_shutdown_time_textBox", "akb_min_textBox",
                "check_psu_on_textBox", "vkl_akb_min_textBox", "sleep_mode_textBox" }, Text));
        Assert.True(Field<PictureBox>("on_pictureBox").Visible);
        Assert.False(Field<PictureBox>("off_pictureBox").Visible);

        File.Delete(device_file);
        Tick("form_update_timer");
        Assert.False(Field<bool>("pl_hid_opened"));
        Assert.True(Field<PictureBox>("off_pictureBox").Visible);
        Assert.False(Field<PictureBox>("on_pictureBox").Visible);
        Assert.True(Field<bool>("check_firm_vers"));

        File.WriteAllText(device_file, Device.Replace("state=3", "state=5"));
        Ticks();
        Assert.Equal("5", Text("pic_state_textBox"));
        Assert.True(Field<PictureBox>("on_pictureBox").Visible);
    }

    [Fact]
    public void Writes_the_settings_typed_into_the_inputs()
    {
        File.WriteAllText(device_file, Device);
        Ticks();
        Field<MaskedTextBox>("acc_on_maskedTextBox").Text = "7";
        Field<MaskedTextBox>("acc_off_maskedTextBox").Text = "70000";
        Field<MaskedTextBox>("akb_min_maskedTextBox").Text = "105";
        Field<CheckBox>("check_psu_on_checkBox").Checked = false;
        Field<CheckBox>("sleep_mode_checkBox").Checked = true;
        Field<CheckBox>("routOff_checkBox").Checked = true;
        Field<NumericUpDown>("routOff_numericUpDown").Value = 200;
        Field<Button>("zapis_button").PerformClick();
        Tick("form_update_timer");

        Assert.Equal("7", Text("acc_on_ro_textBox"));
        Assert.Equal("70000", Text("acc_off_ro_textBox"));
        Assert.Equal("10,5", Text("akb_min_textBox"));
        Assert.Equal("Выкл", Text("check_psu_on_textBox"));
        Assert.Equal("Вкл", Text("sleep_mode_textBox"));
        Assert.Equal("12,0", Text("vkl_akb_min_textBox"));
        string stored = File.ReadAllText(device_file);
        Assert.Contains("fw=4\n", stored);
        Assert.Contains("akb_min=105\n", stored);
        Assert.Contains("rout_off_on=1\nrout_off=200\n", stored);

        // A write that fails closes the device, as a failed read does.
        File.Delete(device_file);
        Field<Button>("zapis_button").PerformClick();
        Assert.False(Field<bool>("pl_hid_opened"));
    }
}
