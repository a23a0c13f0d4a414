/*
 * Runs against the stand-in devices that stubs/run-devices.sh starts on /dev/ttyUSB0 and
 * /dev/ttyUSB1. The tests run one after another on one thread: the sampling timer only ticks
 * while Pause pumps messages on the thread that created it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Thermostates.ThermostatesClass;

namespace Thermostates.Tests
{
    public class ThermostatesTests : IDisposable
    {
        /// <summary>
        /// The constructor searches the serial ports at once, so every test begins with the devices
        /// opened, read and sampling.
        /// </summary>
        ThermostatesClass Thermostates = new ThermostatesClass();

        /// <summary>
        /// Runs after each test; without it the ports stay open and the next test's search could
        /// not reopen them.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in Thermostates.ThermostatsList)
            {
                // The timer is stopped before the port is closed, so no tick reads from a closed
                // port.
                item.Thermostate_Timer_Enabled = false;
                item.Connected = false;
            }
        }

        ThermostatClass Device()
        {
            // Single throws unless exactly one device sits on /dev/ttyUSB0, and the lookup is
            // repeated after every Search because Search replaces the list entries.
            return Thermostates.ThermostatsList.Single(item => item.Com_Port_Name == "/dev/ttyUSB0");
        }

        /// <summary>
        /// Searches again, so every value comes back from what the device holds.
        /// </summary>
        ThermostatClass Reread()
        {
            // Search builds new device objects, so anything read here comes from the device, not
            // from the old object's cached fields.
            Thermostates.Search();
            return Device();
        }

        /// <summary>
        /// A device whose log holds only the given external temperatures, with sampling stopped.
        /// </summary>
        ThermostatClass Logged(params double[] temperatures)
        {
            ThermostatClass device = Device();
            // Sampling is stopped first so no tick adds a live reading among the fixed values.
            device.Thermostate_Timer_Enabled = false;
            device.Log_Themperature.Clear();
            foreach (double t in temperatures)
            {
                // ThemperatureItem is a struct, since it is filled field by field with no new.
                ThemperatureItem item;
                item.data = DateTime.Now;
                item.Temperature_Int = 0;
                item.Temperature_Ext = t;
                device.Log_Themperature.Add(item);
            }
            return device;
        }

        [Fact]
        public void Search_finds_the_devices_again()
        {
            Assert.Equal(2, Thermostates.ThermostatsList.Count);
            var old = Thermostates.ThermostatsList[0];
            // Lets the old object log some samples before it is replaced.
            old.Pause(2500);
            // Search returns the number of devices found and disconnects the objects it replaces.
            Assert.Equal(2, Thermostates.Search());
            Assert.False(old.Connected);
            Thermostates.ThermostatsList[0].Pause(3000);
            // Only the new object's timer keeps sampling after the search.
            Assert.True(Thermostates.ThermostatsList[0].Log_Themperature.Count > 0);
        }

        [Fact]
        public void Connected_closes_and_reopens_the_port()
        {
            ThermostatClass device = Device();
            device.Connected = false;
            Assert.False(device.Connected);
            // While the port is closed, no tick may add a sample.
            int count = device.Log_Themperature.Count;
            device.Pause(2500);
            Assert.Equal(count, device.Log_Themperature.Count);
            device.Connected = true;
            Assert.True(device.Connected);
            device.Pause(2500);
            // Reopening the port restarts sampling without a new search.
            Assert.True(device.Log_Themperature.Count > count);
        }

        [Fact]
        public void A_device_is_read_at_connect_and_on_each_tick()
        {
            Assert.Equal(new[] { "Greenhouse", "Incubator" },
                Thermostates.ThermostatsList.Select(item => item.Thermostate_Name).OrderBy(n => n));
            ThermostatClass device = Device();
            Assert.NotEqual("", device.Firmware_Version);
            Assert.InRange(device.Temperature_Internal_Sensor, 15, 60);
            Assert.InRange(device.Temperature_External_Sensor, 15, 60);
            Assert.InRange(device.Pot_On_Value, device.Pot_On_Min_Value, device.Pot_On_Max_Value);
            Assert.InRange(device.Pot_Off_Value, device.Pot_Off_Min_Value, device.Pot_Off_Max_Value);
            // An infinite value is how a failed read appears, as the Err test below shows.
            Assert.False(double.IsInfinity(device.PC_On_Value) || double.IsInfinity(device.PC_Off_Value));
            // Incubator has no datalogger and answers "Err" to the length query.
            Assert.Equal(100000, Thermostates.ThermostatsList.Single(item => item.Thermostate_Name == "Incubator").DataLoger_Max_Length);
            device.Pause(2500);
            // At least two ticks in 2.5 s mean the timer fires about once a second or faster.
            Assert.True(device.Log_Themperature.Count >= 2);
            Assert.True(device.Log_Relay.Count >= 2);
        }

        [Fact]
        public void Thermostate_Name_renames_the_device_and_keeps_a_rejected_name_out()
        {
            // Each Device() call looks up the current list entry, since Reread replaces it.
            Device().Thermostate_Name = "Tent";
            Assert.Equal("Tent", Reread().Thermostate_Name);
            Device().Thermostate_Name = "";
            Assert.Equal("Tent", Device().Thermostate_Name);
            Device().Thermostate_Name = "Greenhouse";
            Assert.Equal("Greenhouse", Reread().Thermostate_Name);
        }

        [Fact]
        public void Active_Sensor_is_set_on_the_device()
        {
            Device().Active_Sensor = Sensor.External;
            Assert.Equal(Sensor.External, Reread().Active_Sensor);
            Device().Active_Sensor = Sensor.Internal;
            Assert.Equal(Sensor.Internal, Reread().Active_Sensor);
        }

        [Fact]
        public void Sensor_Work_Mode_is_set_on_the_device()
        {
            // The index is zero-based in the library's order: 3 gives PIDHeater and 1 gives
            // PCControl, as the asserts show.
            Device().Sensor_Work_Mode = Device().Get_Work_Mode_From_Index(3);
            Assert.Equal(WorkMode.PIDHeater, Reread().Sensor_Work_Mode);
            Device().Sensor_Work_Mode = Device().Get_Work_Mode_From_Index(1);
            Assert.Equal(WorkMode.PCControl, Reread().Sensor_Work_Mode);
            // Later tests expect the default mode.
            Device().Sensor_Work_Mode = WorkMode.Automatic;
        }

        [Fact]
        public void Relay_State_switches_the_relay_and_logs_it()
        {
            ThermostatClass device = Device();
            device.Relay_State = true;
            // Setting Relay_State adds an entry to Log_Relay at once, not only on the next tick.
            Assert.True(device.Log_Relay.Last().Relay_State);
            Assert.True(Reread().Relay_State);
            Device().Relay_State = false;
            Assert.False(Device().Log_Relay.Last().Relay_State);
            Assert.False(Reread().Relay_State);
        }

        [Fact]
        public void Turn_On_Relay_Miliseconds_pulses_the_relay()
        {
            ThermostatClass device = Device();
            device.Turn_On_Relay_Miliseconds(2000);
            Assert.True(device.Log_Relay.Last().Relay_State);
            device.Pause(3500);
            // 3500 ms leaves room for the pulse to end and for a tick to read the relay state back
            // as off.
            Assert.False(device.Relay_State);
            // The earlier on-state must still be in the log after the relay turned off.
            Assert.Contains(device.Log_Relay, item => item.Relay_State);
        }

        [Fact]
        public void PC_values_are_set_and_an_unconfirmed_value_is_not_kept()
        {
            Device().PC_On_Value = 30.5;
            Device().PC_Off_Value = 28;
            ThermostatClass device = Reread();
            Assert.Equal(30.5, device.PC_On_Value);
            Assert.Equal(28, device.PC_Off_Value);
            device.PC_On_Value = 500;
            Assert.Equal(30.5, device.PC_On_Value);
            // Read back from the device, not only the cached field.
            Assert.Equal(30.5, Reread().PC_On_Value);
        }

        [Fact]
        public void Pot_limits_are_set_and_bound_the_pot_values()
        {
            ThermostatClass device = Device();
            device.Pot_On_Min_Value = 10;
            device.Pot_On_Max_Value = 30;
            device.Pot_Off_Min_Value = 12;
            device.Pot_Off_Max_Value = 32;
            device = Reread();
            // The expected array mixes 10.0 with integers so all entries are doubles.
            Assert.Equal(new[] { 10.0, 30, 12, 32 }, new[] { device.Pot_On_Min_Value, device.Pot_On_Max_Value,
                device.Pot_Off_Min_Value, device.Pot_Off_Max_Value });
            Assert.InRange(device.Pot_On_Value, 10, 30);
            Assert.InRange(device.Pot_Off_Value, 12, 32);
        }

        [Fact]
        public void Sensor_offsets_are_added_to_the_temperatures()
        {
            Device().Sensor_Offset_INT = 1.5;
            Device().Sensor_Offset_EXT = -2;
            ThermostatClass device = Reread();
            Assert.Equal(1.5, device.Sensor_Offset_INT);
            // get_Temperature_From_Sensor gives the raw reading; the property adds the offset. Six
            // decimals of tolerance absorb floating-point rounding.
            Assert.Equal(device.get_Temperature_From_Sensor(Sensor.Internal) + 1.5, device.Temperature_Internal_Sensor, 6);
            Assert.Equal(device.get_Temperature_From_Sensor(Sensor.External) - 2, device.Temperature_External_Sensor, 6);
            // Offsets stay on the device, so they are set back to zero for later tests.
            device.Sensor_Offset_INT = 0;
            device.Sensor_Offset_EXT = 0;
        }

        [Fact]
        public void Datalogger_length_caps_the_logs_and_the_timer_drives_sampling()
        {
            ThermostatClass device = Device();
            device.DataLoger_Max_Length = 3;
            device.Thermostate_Timer_Interval = 200;
            // At 200 ms a tick, 2500 ms gives about a dozen ticks, far more than the cap, so both
            // logs must already be trimmed.
            device.Pause(2500);
            // The cap keeps one entry more than DataLoger_Max_Length: 3 + 1 = 4.
            Assert.Equal(4, device.Log_Themperature.Count);
            Assert.Equal(4, device.Log_Relay.Count);
            // The newest sample must be fresh, which shows trimming drops the oldest end.
            Assert.True(device.Log_Themperature.Last().data > DateTime.Now.AddSeconds(-1));
            device.Thermostate_Timer_Enabled = false;
            DateTime last = device.Log_Themperature.Last().data;
            device.Pause(1000);
            // With the timer disabled the newest timestamp must not move.
            Assert.Equal(last, device.Log_Themperature.Last().data);
            // The length is also written to the device, not only used as a local cap.
            Assert.Equal(3, Reread().DataLoger_Max_Length);
            Device().DataLoger_Max_Length = 10000;
        }

        [Fact]
        public void The_timer_fills_the_trends_and_averages()
        {
            ThermostatClass device = Device();
            // Nine seconds fill the short window but not the long one, as the next three asserts
            // expect.
            device.Pause(9000);
            Assert.NotEqual(TrendEnum.Unknown, device.Trend_Short_External);
            Assert.NotEqual(TrendEnum.Unknown, device.Trend_Short_Internal);
            Assert.Equal(TrendEnum.Unknown, device.Trend_Long_External);
            Assert.InRange(device.Avg_Short_Temperature_External_Sensor, 15, 60);
            int last = device.Log_Themperature.Count - 1;
            device.Thermostate_Timer_Enabled = false;
            var log = device.Log_Themperature;
            // Because entries are structs, a list element cannot be changed in place, so the
            // method takes the list by reference and replaces the chosen sensor's value at that
            // index.
            device.Set_Temperature_On_List(last, ref log, Sensor.External, 99);
            Assert.Equal(99, device.Get_Temperature_From_List(last, device.Log_Themperature, Sensor.External));
            // Only the field of the chosen sensor may change.
            Assert.NotEqual(99, device.Get_Temperature_From_List(last, device.Log_Themperature, Sensor.Internal));
            Assert.Equal(device.Temperature_Internal_Sensor, device.get_Temperature_From_Sensor(Sensor.Internal));
        }

        [Fact]
        public void Wait_For_Trend_returns_when_the_trend_comes()
        {
            ThermostatClass device = Device();
            // Wait_For_Trend keeps waiting only while PID_State_ON_OFF is 1, as the switch-off
            // test below shows.
            device.PID_State_ON_OFF = 1;
            // Fills the log so the trend window has enough samples before heating starts.
            device.Pause(6000);
            device.Turn_On_Relay_Miliseconds(6000);
            double seconds = device.Wait_For_Trend(5, 0, TrendEnum.Ascending, Sensor.External, 30);
            Assert.True(seconds < 30);
            Assert.Equal(TrendEnum.Ascending, device.Trend_Short_External);
            // "---" is the info text once the wait is over.
            Assert.Equal("---", device.Wait_For_Trand_Info);
            device.PID_State_ON_OFF = 0;
            // Turns the pulse off in case the wait ended before it did.
            device.Relay_State = false;
        }

        [Fact]
        public void PID_parameters_are_written_to_the_device()
        {
            ThermostatClass device = Device();
            device.PID_Heater_On_Time_In_Seconds = 7;
            device.PID_DeltaT_On_Seconds_Heating = 0.25;
            device.PID_Histeresis = 0.3;
            device.PID_Heater_Inertia_Time_In_Seconds = 4;
            device.PID_Heater_Temperature_Asceding_Time_In_Seconds = 9;
            device.PID_Set_Point_Temperature = 26;
            device.PID_Set_Point_Temperature_Offset = 1.5;
            device.PID_Calibration_Temperature = 21;
            device.PID_Max_Wait_Time_For_Calibrate_In_Seconds = 120;
            device.PID_State_ON_OFF = 1;
            device.PID_Mode = PIDMode.InternalSensor;
            device.PID_Humidity = 0.5;
            // PID_Humidity sets PID_Dew_Point from the current internal reading.
            Assert.Equal(device.Dew_Point(0.5, Sensor.Internal), device.PID_Dew_Point);
            device = Reread();
            Assert.Equal(new[] { 7, 0.25, 0.3, 4, 9, 26, 1.5, 21, 120, 0.5 }, new[] {
                device.PID_Heater_On_Time_In_Seconds, device.PID_DeltaT_On_Seconds_Heating,
                device.PID_Histeresis, device.PID_Heater_Inertia_Time_In_Seconds,
                device.PID_Heater_Temperature_Asceding_Time_In_Seconds, device.PID_Set_Point_Temperature,
                device.PID_Set_Point_Temperature_Offset, device.PID_Calibration_Temperature,
                device.PID_Max_Wait_Time_For_Calibrate_In_Seconds, device.PID_Humidity });
            // PID_State_ON_OFF is compared on its own because the array above holds doubles.
            Assert.Equal(1, device.PID_State_ON_OFF);
            Assert.Equal(PIDMode.InternalSensor, device.PID_Mode);
            // Get_PID_Mode_From_Index maps 3 to DewPoint without writing it to the device; the
            // reread shows the device still holds DewPoint from the previous line.
            Assert.Equal(PIDMode.DewPoint, device.Get_PID_Mode_From_Index(3));
            Assert.Equal(PIDMode.DewPoint, Reread().PID_Mode);
            Device().PID_State_ON_OFF = 0;
            Device().PID_Mode = PIDMode.SetPoint;
        }

        [Fact]
        public void Dew_Point_and_the_target_follow_the_PID_mode()
        {
            ThermostatClass device = Logged();
            // With an empty log these fixed averages are what Dew_Point and the target use.
            device.Avg_Short_Temperature_Internal_Sensor = 20;
            device.Avg_Short_Temperature_External_Sensor = 18;
            // At 20 °C and 70 % humidity the dew point comes out at about 14.4 °C.
            Assert.Equal(14.4, device.Dew_Point(0.70, Sensor.Internal), 1);
            // The external average is 2 °C lower, so its dew point must be lower too.
            Assert.True(device.Dew_Point(0.70, Sensor.External) < 14);
            device.PID_Set_Point_Temperature = 25;
            device.PID_Set_Point_Temperature_Offset = 2;
            device.PID_Dew_Point = 10;
            var targets = new[] { PIDMode.SetPoint, PIDMode.InternalSensor, PIDMode.ExternalSensor, PIDMode.DewPoint }
                .Select(mode => { device.PID_Mode = mode; return device.Get_SetPoint_With_Offset(); });
            // SetPoint gives the set point alone (25); the other modes add the offset of 2 to
            // their base: internal average 20 gives 22, external 18 gives 20, dew point 10 gives
            // 12.
            Assert.Equal(new[] { 25.0, 22, 20, 12 }, targets);
            device.PID_Set_Point_Temperature_Offset = 0;
            device.PID_Mode = PIDMode.SetPoint;
        }

        [Fact]
        public void PID_Main_PID_Heater_pulses_the_relay_until_it_is_switched_off()
        {
            ThermostatClass device = Device();
            device.PID_Mode = PIDMode.SetPoint;
            device.PID_Set_Point_Temperature_Offset = 0;
            // A target 1.5 °C above the present reading keeps the loop in heating.
            device.PID_Set_Point_Temperature = device.Temperature_External_Sensor + 1.5;
            device.PID_Heater_Inertia_Time_In_Seconds = 2;
            device.PID_Heater_Temperature_Asceding_Time_In_Seconds = 4;
            // With no heating rate yet, the loop calibrates with the stored on-time and sends no
            // endless pulse.
            device.PID_DeltaT_On_Seconds_Heating = 0;
            device.PID_Calibration_Temperature = 0;
            device.PID_Heater_On_Time_In_Seconds = 1;
            // A Windows Forms timer fires on this thread, so it can reach the loop only while
            // PID_Main_PID_Heater pumps messages; it is the only way out of the blocking call.
            var off = new System.Windows.Forms.Timer { Interval = 2000 };
            off.Tick += (sender, e) => device.PID_State_ON_OFF = 0;
            off.Start();
            device.PID_State_ON_OFF = 1;
            try
            {
                device.PID_Main_PID_Heater();
            }
            finally
            {
                off.Stop();
            }
            // The stored on-time must survive a run that calibrated with it.
            Assert.Equal(1, device.PID_Heater_On_Time_In_Seconds);
            Assert.Equal("---", device.PID_Current_State_Info);
            // A calibration temperature of 100 °C and a heating rate of 0.5 °C per second drive
            // the loop past calibration into pulsing until the 15 s timer switches it off.
            device.PID_Calibration_Temperature = 100;
            device.PID_DeltaT_On_Seconds_Heating = 0.5;
            device.PID_State_ON_OFF = 1;
            var stop = new System.Windows.Forms.Timer { Interval = 15000 };
            // The timer stops itself first so it cannot fire again during later tests.
            stop.Tick += (sender, e) => { stop.Stop(); device.PID_State_ON_OFF = 0; };
            stop.Start();
            device.PID_Main_PID_Heater();
            Assert.Equal(0, device.PID_State_ON_OFF);
            Assert.Equal("---", device.PID_Current_State_Info);
            // Running the loop leaves the device in PIDHeater mode, which the test then puts back
            // to Automatic.
            Assert.Equal(WorkMode.PIDHeater, device.Sensor_Work_Mode);
            Assert.Contains(device.Log_Relay, item => item.Relay_State);
            device.Relay_State = false;
            device.Sensor_Work_Mode = WorkMode.Automatic;
        }

        [Fact]
        public void PID_Calibration_measures_one_pulse()
        {
            ThermostatClass device = Device();
            // A full log loses its oldest entry on each tick while the calibration waits.
            device.DataLoger_Max_Length = 10;
            device.PID_Heater_On_Time_In_Seconds = 10;
            device.PID_Calibration(Sensor.External, 40);
            device.DataLoger_Max_Length = 10000;
            Assert.Equal("Calibration Finish", device.PID_Current_State_Info);
            Assert.InRange(device.PID_DeltaT_On_Seconds_Heating, 0.01, 0.5);
            Assert.True(device.PID_Heater_Temperature_Asceding_Time_In_Seconds > 0);
            double rate = device.PID_DeltaT_On_Seconds_Heating;
            // Compared to three decimals because the device stores the rate as text with three
            // decimals.
            Assert.Equal(rate, Reread().PID_DeltaT_On_Seconds_Heating, 3);
            // A pulse of 0 s gives no rate, so the run fails and the old values come back.
            device = Device();
            device.PID_Heater_On_Time_In_Seconds = 0;
            device.PID_Calibration(Sensor.External, 2);
            Assert.StartsWith("Calibration Error", device.PID_Current_State_Info);
            Assert.Equal(rate, device.PID_DeltaT_On_Seconds_Heating, 3);
            Device().PID_State_ON_OFF = 0;
        }

        [Fact]
        public void TrendAnalizer_classifies_the_window_before_the_two_newest_samples()
        {
            // -1 marks the average as not yet written.
            double average = -1;
            // Four samples are fewer than the window of five.
            Assert.Equal(TrendEnum.Unknown, Logged(20, 20.1, 20.2, 20.3).TrendAnalizer(5, 0.1, Sensor.External, ref average));
            // Six samples leave four once the two newest are skipped, still short of five, and the
            // average is left as it was.
            Assert.Equal(TrendEnum.Unknown, Logged(20, 20.1, 20.2, 20.3, 20.4, 20.5).TrendAnalizer(5, 0.1, Sensor.External, ref average));
            Assert.Equal(-1, average);
            // Seven samples: the two newest are skipped and the window is 20.0 to 20.4, whose
            // average is 20.2.
            Assert.Equal(TrendEnum.Ascending, Logged(20, 20.1, 20.2, 20.3, 20.4, 20.5, 20.6).TrendAnalizer(5, 0.1, Sensor.External, ref average));
            Assert.Equal(20.2, average, 6);
            Assert.Equal(TrendEnum.Descending, Logged(20.6, 20.5, 20.4, 20.3, 20.2, 20.1, 20).TrendAnalizer(5, 0.1, Sensor.External, ref average));
            // The same rise counts as constant once the threshold is raised to 0.3.
            Assert.Equal(TrendEnum.Constans, Logged(20, 20.1, 20.2, 20.3, 20.4, 20.5, 20.6).TrendAnalizer(5, 0.3, Sensor.External, ref average));
        }

        [Fact]
        public void TrendAnalizer_smooths_a_one_sample_spike()
        {
            double average = 0;
            // The single high value 20.3 and low 19.8 are rewritten in the log as 20.0; the last
            // sample is left as it is.
            ThermostatClass device = Logged(20.0, 20.3, 19.8, 20.0, 20.1);
            device.TrendAnalizer(5, 0, Sensor.External, ref average);
            Assert.Equal(new[] { 20.0, 20.0, 20.0, 20.0, 20.1 }, device.Log_Themperature.Select(item => item.Temperature_Ext));
            // With 20.2 in place of 20.0, the fourth sample is smoothed to 20.0 as well.
            device = Logged(20.0, 20.3, 19.8, 20.2, 20.0);
            device.TrendAnalizer(5, 0, Sensor.External, ref average);
            Assert.Equal(new[] { 20.0, 20.0, 20.0, 20.0, 20.0 }, device.Log_Themperature.Select(item => item.Temperature_Ext));
        }

        [Fact]
        public void An_external_Err_keeps_the_last_good_reading_without_offset()
        {
            string errFile = Environment.GetEnvironmentVariable("THERMOSTAT_EXT_ERR");
            ThermostatClass device = Device();
            device.Sensor_Offset_EXT = 1;
            // Stopped so the raw reading and the property come from the same read.
            device.Thermostate_Timer_Enabled = false;
            double raw = device.get_Temperature_From_Sensor(Sensor.External);
            Assert.Equal(raw + 1, device.Temperature_External_Sensor);
            File.WriteAllText(errFile, "");
            try
            {
                device.Thermostate_Timer_Enabled = true;
                int count = device.Log_Themperature.Count;
                device.Pause(2500);
                // A failed read gives positive infinity.
                Assert.Equal(double.PositiveInfinity, device.get_Temperature_From_Sensor(Sensor.External));
                // The property keeps the last good raw value and drops the offset: raw, not raw +
                // 1.
                Assert.Equal(raw, device.Temperature_External_Sensor);
                Assert.True(device.Log_Themperature.Count > count);
                // Sampling goes on during the failure and logs that kept value.
                Assert.Equal(raw, device.Log_Themperature.Last().Temperature_Ext);
            }
            finally
            {
                // Deleting the file restores good readings for later tests.
                File.Delete(errFile);
                device.Sensor_Offset_EXT = 0;
            }
        }

        [Fact]
        public void Indexes_out_of_range_give_the_default_modes()
        {
            ThermostatClass device = Device();
            Assert.Equal(WorkMode.PIDCooler, device.Get_Work_Mode_From_Index(4));
            // Indexes past the end or below zero fall back to Automatic.
            Assert.Equal(WorkMode.Automatic, device.Get_Work_Mode_From_Index(5));
            Assert.Equal(WorkMode.Automatic, device.Get_Work_Mode_From_Index(-1));
            device.PID_Mode = PIDMode.InternalSensor;
            // An unknown PID index gives SetPoint and does not change the device, as the reread
            // shows.
            Assert.Equal(PIDMode.SetPoint, device.Get_PID_Mode_From_Index(4));
            Assert.Equal(PIDMode.InternalSensor, Reread().PID_Mode);
            Device().PID_Mode = PIDMode.SetPoint;
        }

        [Fact]
        public void Wait_For_Trend_ends_by_time_out_and_by_switch_off()
        {
            ThermostatClass device = Logged();
            device.PID_State_ON_OFF = 1;
            // With an empty log no trend can form, and the test expects 2 from a one-second
            // time-out, with the info text left set.
            Assert.Equal(2, device.Wait_For_Trend(5, 0, TrendEnum.Ascending, Sensor.External, 1));
            Assert.NotEqual("---", device.Wait_For_Trand_Info);
            device.PID_State_ON_OFF = 0;
            // Switching PID off ends the wait at once and resets the info text.
            Assert.True(device.Wait_For_Trend(5, 0, TrendEnum.Ascending, Sensor.External, 10) < 1);
            Assert.Equal("---", device.Wait_For_Trand_Info);
        }

        [Fact]
        public void PID_Calibration_puts_the_old_values_back_when_the_sensor_fails()
        {
            string errFile = Environment.GetEnvironmentVariable("THERMOSTAT_EXT_ERR");
            ThermostatClass device = Device();
            // Fills the log before the run.
            device.Pause(2000);
            device.PID_Heater_On_Time_In_Seconds = 4;
            device.PID_DeltaT_On_Seconds_Heating = 0.3;
            device.PID_Heater_Inertia_Time_In_Seconds = 2;
            device.PID_Heater_Temperature_Asceding_Time_In_Seconds = 4;
            device.PID_Calibration_Temperature = 50;
            File.WriteAllText(errFile, "");
            try
            {
                // The sensor fails during the run, so calibration must end with an error.
                device.PID_Calibration(Sensor.External, 3);
            }
            finally
            {
                File.Delete(errFile);
            }
            Assert.StartsWith("Calibration Error", device.PID_Current_State_Info);
            device.PID_State_ON_OFF = 0;
            device = Reread();
            // The values set before the run are the ones found on the device after it.
            Assert.Equal(new[] { 0.3, 2, 4, 50 }, new[] { device.PID_DeltaT_On_Seconds_Heating,
                device.PID_Heater_Inertia_Time_In_Seconds, device.PID_Heater_Temperature_Asceding_Time_In_Seconds,
                device.PID_Calibration_Temperature });
        }
    }
}
