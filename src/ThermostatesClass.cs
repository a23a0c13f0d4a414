/*
 * Finds thermostat devices on the PC's serial ports and keeps one object for each port that
 * answers. Each object exchanges checksummed command packets with its device to read and write
 * temperatures, relay state, modes and control parameters. Every request passes through Command,
 * which retries _Command, and the helpers ReadTemp, WriteTemp, ReadInteger and WriteInteger turn
 * reply text into numbers or check it as an echo. A one-second Windows Forms timer logs samples
 * and runs TrendAnalizer, storing trends and averages in public fields. The heater loop and the
 * calibration read those fields while they wait in Pause, whose Application.DoEvents calls keep
 * the timer ticking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace Thermostates
{
    /// <summary>
    /// Holds the set of responding thermostats. Constructing it probes every port at once, so
    /// creation blocks until each port has been tried; a silent port costs several read timeouts
    /// before it is given up.
    /// </summary>
    public class ThermostatesClass
    {
        /// <summary>
        /// Holds only objects whose Connected property ended up true during the last Search;
        /// objects for ports that failed the probe are dropped.
        /// </summary>
        public List<ThermostatClass> ThermostatsList = new List<ThermostatClass>();

        public ThermostatesClass()
        {
            Search();
        }
        /// <summary>
        /// Rebuilds the list from scratch and returns how many devices answered. Old entries are
        /// set to disconnected first, which closes their ports, because a serial port that is still
        /// open cannot be opened again by the fresh probe below.
        /// </summary>
        public int Search()
        {
            string[] ArrayComPortsNames;
            foreach (ThermostatClass item in this.ThermostatsList)
            {
                // Setting Connected to false calls Disconnect; if closing fails, the entry keeps
                // its flag but is removed from the list anyway by the Clear that follows.
                item.Connected = false;
            }
            ThermostatsList.Clear();
            // Port names come from the operating system, so the list can include ports with no
            // thermostat; those fail the probe inside the constructor and are skipped.
            ArrayComPortsNames = SerialPort.GetPortNames();
            foreach (string portName in ArrayComPortsNames)
            {
                // The constructor opens the port and probes it. Only when the probe succeeds does
                // it read every setting from the device and start the sampling timer.
                ThermostatClass thTemp = new ThermostatClass(portName);
               
                if (thTemp.Connected == true)
                {
                    ThermostatsList.Add(thTemp);
                }
            }
            return ThermostatsList.Count;
        }
        /// <summary>
        /// Represents one device on one serial port. It caches device values in local_ fields,
        /// samples them once per timer tick into two logs, and runs the heater control and
        /// calibration loops on the calling thread.
        /// </summary>
        public class ThermostatClass
        {

            /// <summary>
            /// Replaced by a new SerialPort on each Connect and null before the first one; every
            /// command helper writes and reads through it.
            /// </summary>
            SerialPort Port;

            /// <summary>
            /// Busy-waits on the UI thread: the loop keeps calling Application.DoEvents until the
            /// deadline passes. Timer ticks, button clicks and changes to PID_State_ON_OFF are
            /// therefore handled during the wait, and the CPU stays busy the whole time.
            /// Pause(1000) returns after roughly one second, and event handlers may call back into
            /// this object before it returns.
            /// </summary>
            public void Pause(double miliseconds)
            {
                DateTime t1 = DateTime.Now;
                do
                {
                    Application.DoEvents();
                } while (t1.AddMilliseconds(miliseconds) > DateTime.Now);
            }
            /// <summary>
            /// The setter stores the cap locally and then sends it with WriteInteger under command
            /// 105. The write result is ignored, so the local cap applies even when the device
            /// rejects the value.
            /// </summary>
            public int DataLoger_Max_Length 
            {
                get
                {
                    return local_DataLoger_Max_Length;
                }
                set
                {
                    local_DataLoger_Max_Length = value;
                    Set_DataLoger_Max_Length(ref local_DataLoger_Max_Length);
                    
                }
            }
            /// <summary>
            /// Takes one temperature sample per call. The same reads also refresh the cached pot
            /// values and the relay state, so the read-only Pot_On_Value and Pot_Off_Value change
            /// once per timer tick.
            /// </summary>
            void Log_Themperature_Add_Point()
            {
                // At most one old entry is dropped before each add, so the log settles at Max+1
                // entries. With the default 100000 it grows to 100001 and then stays there.
                if (this.Log_Themperature.Count > local_DataLoger_Max_Length)
                {
                    this.Log_Themperature.RemoveAt(0);

                }
                // A failed read leaves the cached field as it was. A reply of "Err" stores
                // PositiveInfinity, which the temperature properties then replace by the last
                // finite reading.
                GetTempOff(ref local_Pot_Off_Value);
                GetTempOn(ref local_Pot_On_Value);
                GetTempInt(ref local_Temperature_Internal_Sensor);
                GetTempExt(ref local_Temperature_External_Sensor);
                GetRel(ref local_Relay_State);
                ThemperatureItem Item;
                // The timestamp is what PID_Calibration later subtracts to measure how long the
                // temperature kept rising.
                Item.data = DateTime.Now;
                // Logged values come from the properties, so they include the sensor offsets that
                // were current at the moment of sampling.
                Item.Temperature_Ext = this.Temperature_External_Sensor;
                Item.Temperature_Int = this.Temperature_Internal_Sensor;
                // The entry is appended only when neither property returns positive infinity;
                // otherwise this tick adds nothing to the temperature log.
                if (Temperature_External_Sensor == Double.PositiveInfinity | Temperature_Internal_Sensor == Double.PositiveInfinity)
                {
                    
                }
                else
                    this.Log_Themperature.Add(Item);
            }
            /// <summary>
            /// Logs one relay sample, trimmed by the same rule as the temperature log. GetRel is
            /// passed local_Relay_State itself, and GetRel clears that field first, so a failed or
            /// unrecognized reply records the relay as off.
            /// </summary>
            void Log_Relay_Add_Point()
            {
                if (this.Log_Relay.Count > local_DataLoger_Max_Length)
                {
                    this.Log_Relay.RemoveAt(0);

                }
                GetRel(ref local_Relay_State);
                RelayItem item;
                item.data = DateTime.Now;
                item.Relay_State = local_Relay_State;
                this.Log_Relay.Add(item);
            }

            /// <summary>
            /// Caches of device values. The public properties return these without asking the
            /// device again; they change only through the Get calls in the constructor, the
            /// per-tick reads and successful setters.
            /// </summary>
            private string local_Com_Port_Name = "";
            private bool local_Connected = false;
            private string local_Thermostate_Name = "";
            /// <summary>
            /// Raw readings without the sensor offset. They become PositiveInfinity when the device
            /// replies "Err".
            /// </summary>
            private double local_Temperature_Internal_Sensor = 0;
            private double local_Temperature_External_Sensor = 0;
            private Sensor local_Active_Sensor = Sensor.Internal;
            private WorkMode local_Sensor_Work_Mode = WorkMode.Automatic;
            private bool local_Relay_State = false;
            /// <summary>
            /// The limits start as PositiveInfinity and keep that value until a read from the
            /// device succeeds.
            /// </summary>
            private double local_PC_On_Value = Double.PositiveInfinity;
            private double local_PC_Off_Value = Double.PositiveInfinity;
            private double local_Pot_On_Value = Double.PositiveInfinity;
            private double local_Pot_Off_Value = Double.PositiveInfinity;
            private double local_Pot_On_Min_Value = Double.PositiveInfinity;
            private double local_Pot_On_Max_Value = Double.PositiveInfinity;
            private double local_Pot_Off_Min_Value = Double.PositiveInfinity;
            private double local_Pot_Off_Max_Value = Double.PositiveInfinity;
            private string local_Firmware_Version = "";

            /// <summary>
            /// A Windows Forms timer raises Tick on the UI thread through the message loop. That is
            /// why the long-running loops pump messages with Pause instead of sleeping.
            /// </summary>
            private System.Windows.Forms.Timer local_Timer = new System.Windows.Forms.Timer();


            /// <summary>
            /// Written by TimerEventProcessor on every tick and polled by Wait_For_Trend. They stay
            /// Unknown until enough samples exist for TrendAnalizer's window.
            /// </summary>
            public TrendEnum Trend_Short_External = TrendEnum.Unknown;
            public TrendEnum Trend_Long_External = TrendEnum.Unknown;
            public TrendEnum Trend_Short_Internal = TrendEnum.Unknown;
            public TrendEnum Trend_Long_Internal = TrendEnum.Unknown;
            /// <summary>
            /// Seeded in the constructor with the first reading. TrendAnalizer replaces them only
            /// when it gets past its early exits. Dew_Point and Get_SetPoint_With_Offset read the
            /// short averages.
            /// </summary>
            public double Avg_Short_Temperature_External_Sensor = 0;
            public double Avg_Long_Temperature_External_Sensor = 0;
            public double Avg_Short_Temperature_Internal_Sensor = 0;
            public double Avg_Long_Temperature_Internal_Sensor = 0;

            /// <summary>
            /// Dead band for every trend computed by the tick handler. At 0, any non-zero average
            /// rise counts as Ascending, any fall as Descending, and only an exact zero counts as
            /// Constans.
            /// </summary>
            public double Histeresis = 0;

            /// <summary>
            /// Shared between sampling, trend analysis and calibration. TrendAnalizer also edits
            /// recent entries in place to smooth one-sample spikes.
            /// </summary>
            public List<ThemperatureItem> Log_Themperature = new List<ThemperatureItem>();
            public List<RelayItem> Log_Relay = new List<RelayItem>();
            /// <summary>
            /// The default 100000 applies only until the constructor reads the device's own cap; a
            /// successful read replaces it.
            /// </summary>
            private int local_DataLoger_Max_Length = 100000;

            /// <summary>
            /// Status text rewritten by the heater loop and the calibration as they move between
            /// steps; it returns to "---" when the heater loop ends.
            /// </summary>
            public string PID_Current_State_Info = "---";
            public double Calibration_Trend_Max_Witing_Time = 0;

            /// <summary>
            /// Stops the timer while it works and restarts it at the end. Because of that, the next
            /// sample comes one Interval after this handler finishes rather than at fixed multiples
            /// of the Interval.
            /// </summary>
            void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
            {
                this.local_Timer.Stop();
                this.local_Timer.Enabled = false; //Disable Interuppt

                // Save last Tempertures
                Log_Themperature_Add_Point();
                // Save last Relay Info
                Log_Relay_Add_Point();

                // Analize Short Trend
                this.Trend_Short_External = TrendAnalizer(
                    this.Trend_Short_Length,
                    this.Histeresis,
                    Sensor.External,
                    ref this.Avg_Short_Temperature_External_Sensor);

                // Analize Long Trend
                this.Trend_Long_External = TrendAnalizer(
                    this.Trend_Long_Length,
                    this.Histeresis,
                    Sensor.External,
                    ref this.Avg_Long_Temperature_External_Sensor);

                // Analize Short Trend
                this.Trend_Short_Internal = TrendAnalizer(
                    this.Trend_Short_Length,
                    this.Histeresis,
                    Sensor.Internal,
                    ref this.Avg_Short_Temperature_Internal_Sensor);

                // Analize Long Trend
                this.Trend_Long_Internal = TrendAnalizer(
                    this.Trend_Long_Length,
                    this.Histeresis,
                    Sensor.Internal,
                    ref this.Avg_Long_Temperature_Internal_Sensor);


                //Start Interrupt
                this.Thermostate_Timer_Enabled = true;
                // Start restarts the interval countdown from now, which is what spaces samples by
                // the handler's duration plus Interval.
                this.local_Timer.Start();

            } // TimerEventProcessor


            /// <summary>
            /// Setting Connected performs the probe. If it fails, the object is left with no
            /// settings read and no timer running.
            /// </summary>
            public ThermostatClass(string Port_Name)
            {
                this.Com_Port_Name = Port_Name;
                local_Com_Port_Name = Port_Name;
                // The setter calls Connect, which opens the port and checks that an internal
                // temperature can be read.
                this.Connected = true;
                if (this.Connected == true)
                {
                    // Each Get call writes into its field only on success, so fields keep their
                    // declared defaults for any command the device does not answer.
                    this.GetFirmwareVer(ref local_Firmware_Version);
                    this.GetID(ref local_Thermostate_Name);

                    GetTempExt(ref local_Temperature_External_Sensor);
                    GetTempInt(ref local_Temperature_Internal_Sensor);
                    
                    // Seeds all four averages with the first raw reading, so dew point and offset
                    // modes have a value before any trend window has filled.
                    Avg_Long_Temperature_External_Sensor = local_Temperature_External_Sensor;
                    Avg_Long_Temperature_Internal_Sensor = local_Temperature_Internal_Sensor;
                    Avg_Short_Temperature_External_Sensor = local_Temperature_External_Sensor;
                    Avg_Short_Temperature_Internal_Sensor = local_Temperature_Internal_Sensor;


                    GetTempOff_PC_Controll(ref local_PC_Off_Value);
                    GetTempOn_PC_Controll(ref local_PC_On_Value);

                    GetWorkMode(ref local_Sensor_Work_Mode);
                    GetPIDMode(ref local_PID_Mode);
                    Get_DataLoger_Max_Length(ref local_DataLoger_Max_Length);
                    
                    Get_Sensor_Offset_INT(ref local_Sensor_Offset_INT);
                    Get_Sensor_Offset_EXT(ref local_Sensor_Offset_EXT);

                    Get_PID_Heater_On_Time_In_Seconds(ref local_PID_Heater_On_Time_In_Seconds);
                    Get_PID_DeltaT_On_Seconds_Heating(ref local_PID_DeltaT_On_Seconds_Heating);
                    Get_PID_Histeresis(ref local_PID_Histeresis);
                    Get_PID_Heater_Inertia_Time_In_Seconds(ref local_PID_Heater_Inertia_Time_In_Seconds);
                    Get_PID_Heater_Temperature_Asceding_Time_In_Seconds(ref local_PID_Heater_Temperature_Asceding_Time_In_Seconds);
                    Get_PID_Set_Point_Temperature(ref local_PID_Set_Point_Temperature);
                    Get_PID_Set_Point_Temperature_Offset(ref local_PID_Set_Point_Temperature_Offset);
                    Get_PID_Calibration_Temperature(ref local_PID_Calibration_Temperature);
                    Get_PID_Humidity(ref local_PID_Humidity);
                    Get_PID_State_ON_OFF(ref local_PID_State_ON_OFF);
                    Get_PID_Max_Wait_Time_For_Calibrate_In_Seconds(ref local_PID_Max_Wait_Time_For_Calibrate_In_Seconds);
                    

                    GetSensor(ref local_Active_Sensor);
                    GetPotOnMin(ref local_Pot_On_Min_Value);
                    GetPotOnMax(ref local_Pot_On_Max_Value);
                    GetPotOffMin(ref local_Pot_Off_Min_Value);
                    GetPotOffMax(ref local_Pot_Off_Max_Value);
                    GetTempOff(ref local_Pot_Off_Value);
                    GetTempOn(ref local_Pot_On_Value);
                    // Temperatures and relay state are read again last, so the cache holds values
                    // that are as fresh as possible when the timer starts.
                    GetTempInt(ref local_Temperature_Internal_Sensor);
                    GetTempExt(ref local_Temperature_External_Sensor);
                    GetRel(ref local_Relay_State);
                    
                    //
                    // Start Local Events Handlers
                    //

                    //Timer
                    local_Timer.Interval = 1000; // 1s
                    // The handler is attached only to connected devices; objects that fail the
                    // probe never sample.
                    local_Timer.Tick += new EventHandler(TimerEventProcessor);
                    local_Timer.Enabled = true;
                    local_Timer.Start();
                }



            }

            ///
            ///  --------------------------------- PUBLIC INTERFACE Properties -------------------------
            ///

            public int Thermostate_Timer_Interval
            {
                // Sets the sampling period in milliseconds. Trend windows count samples, so at 500
                // ms the 5-sample short window spans about 2.5 s instead of 5 s.
                get
                {
                    return local_Timer.Interval;
                }
                set
                {
                    local_Timer.Interval = value;
                }
            }

            /// <summary>
            /// Turning this off stops sampling and trend updates. Wait_For_Trend then sees frozen
            /// trends and can leave only through its timeout or through PID_State_ON_OFF.
            /// </summary>
            public bool Thermostate_Timer_Enabled
            {
                get
                {
                    return local_Timer.Enabled;
                }
                set
                {
                    local_Timer.Enabled = value;
                }
            }

            /// <summary>
            /// Get or set, SerialPort Name. Avty that from termostates usually = "COM1", "COM2", ...
            /// </summary>
            public string Com_Port_Name
            {
                get
                {
                    return local_Com_Port_Name;
                }
                set
                {
                    local_Com_Port_Name = value;
                }
            }
            /// <summary>
            /// Get or set Termostate is connected or not.
            /// </summary>
            public bool Connected
            {
                get
                {
                    return local_Connected;
                }
                // True reopens the port through Connect and sets the flag from the probe result.
                // False sets the flag only when Disconnect succeeds, so a failed close keeps the
                // object marked connected.
                set
                {
                    if (value == true)
                    {
                        if (Connect(local_Com_Port_Name) == true)
                        {
                            local_Connected = true;
                        }
                        else
                        {
                            local_Connected = false;
                        }
                    }
                    if (value == false)
                    {
                        // When Port was never created, Disconnect catches the resulting exception
                        // and returns false, so the flag is left unchanged.
                        if (Disconnect() == true)
                        {
                            local_Connected = false;
                        }
                    }
                }
            }
            /// <summary>
            /// Get or set, Termostate Name.
            /// </summary>
            public string Thermostate_Name
            {
                get
                {
                    return local_Thermostate_Name;
                }
                // The name is cached only after SetID gets the expected confirmation, so a
                // rejected name leaves the old one visible.
                set
                {
                    if (SetID(value) == true)
                    {
                        local_Thermostate_Name = value;
                    }
                }
            }

            /// <summary>
            /// Control parameters for the PID heater. Each is read from the device in the
            /// constructor and written back by its property setter.
            /// </summary>
            private double local_Sensor_Offset_INT = 0;
            private double local_Sensor_Offset_EXT = 0;
            private double local_PID_Heater_On_Time_In_Seconds = 1;
            private double local_PID_DeltaT_On_Seconds_Heating = 0;
            private double local_PID_Histeresis = 0.1;
            private double local_PID_Heater_Inertia_Time_In_Seconds = 0;
            private double local_PID_Heater_Temperature_Asceding_Time_In_Seconds = 0;
            private PIDMode local_PID_Mode = PIDMode.SetPoint;
            private double local_PID_Set_Point_Temperature = 0;
            private double local_PID_Set_Point_Temperature_Offset = 0;
            private double local_PID_Calibration_Temperature = 0;
            private double local_PID_Humidity = 0.70;
            /// <summary>
            /// Not read from the device. It changes only through the PID_Humidity setter, which
            /// recomputes it, or through a direct set of PID_Dew_Point.
            /// </summary>
            private double local_PID_Dew_Point = 0;
            /// <summary>
            /// 1 runs the heater and calibration loops and 0 stops them at their next check. The
            /// loops poll this field while they wait.
            /// </summary>
            private int local_PID_State_ON_OFF = 0;
            private double local_PID_Max_Wait_Time_For_Calibrate_In_Seconds = 180.0;
            /// <summary>
            /// Get or set, value "Internal Sensor [C]".
            /// </summary>
            public double Temperature_Internal_Sensor
            {
                get
                {
                    // A failed or "Err" reading falls back to the last finite raw value, which is
                    // returned without the offset.
                    if (local_Temperature_Internal_Sensor == Double.PositiveInfinity | local_Temperature_Internal_Sensor == Double.NegativeInfinity)
                    {
                        return Last_Local_Temperature_Internal_Sensor;
                    }
                    else
                    {
                        // Every successful get also records the raw value as the fallback.
                        // Example: a raw 21.40 with offset -0.5 returns 20.90.
                        Last_Local_Temperature_Internal_Sensor = local_Temperature_Internal_Sensor;
                        return local_Temperature_Internal_Sensor + local_Sensor_Offset_INT;
                    }
                }
            }

            /// <summary>
            /// Get or set, Temperature from External Sensor [C].
            /// </summary>
            public double Temperature_External_Sensor
            {
                get
                {
                    // Same rule as the internal sensor: an infinite raw value returns the last
                    // finite raw value, and that fallback has no offset added.
                    if (local_Temperature_External_Sensor == Double.PositiveInfinity | local_Temperature_External_Sensor == Double.NegativeInfinity)
                    {
                        return Last_Local_Temperature_External_Sensor;
                    }
                    else
                    {
                        // Records the raw value for later fallback before adding the external
                        // offset.
                        Last_Local_Temperature_External_Sensor = local_Temperature_External_Sensor;
                        return local_Temperature_External_Sensor + local_Sensor_Offset_EXT;
                    }
                }

            }

            /// <summary>
            /// Get or set, which sensor is active as Feedback sensor.
            /// </summary>
            public Sensor Active_Sensor
            {
                get
                {
                    return local_Active_Sensor;
                }
                // The cache changes only when the device confirms the sensor through SetSensor.
                set
                {
                    if (SetSensor(value) == true)
                    {
                        local_Active_Sensor = value;
                    }
                }
            }

            /// <summary>
            /// Get or set, Mode of Work Device. More informations read in reference manual.
            /// </summary>
            public WorkMode Sensor_Work_Mode
            {
                get
                {
                    return local_Sensor_Work_Mode;
                }
                // The value is cached even when SetWorkMode fails, so this property can differ
                // from the device's actual mode.
                set
                {
                    SetWorkMode(value);
                    local_Sensor_Work_Mode = value;
                }
            }

            /// <summary>
            /// Get or set state of relay.
            /// </summary>
            public bool Relay_State
            {
                get
                {
                    return local_Relay_State;
                }
                // A confirmed change is also written to the relay log at once, in addition to the
                // per-tick samples.
                set
                {
                    if (SetRel(value) == true)
                    {
                        local_Relay_State = value;
                        Log_Relay_Add_Point();
                    }
                }
            }

            /// <summary>
            /// Get or set, Value of On Temperature, in PC_Controll mode. In other modes don't work.
            /// </summary>
            public double PC_On_Value
            {
                get
                {
                    return local_PC_On_Value;
                }
                // The cache changes only when the device echoes the value back through WriteTemp.
                set
                {
                    if (SetTempOn(value) == true)
                    {
                        local_PC_On_Value = value;
                    }
                }
            }
            /// <summary>
            /// Get or set, Value of Off Temperature, in PC_Controll mode. In other modes don't work.
            /// </summary>
            public double PC_Off_Value
            {
                get
                {
                    return local_PC_Off_Value;
                }
                set
                {
                    if (SetTempOff(value) == true)
                    {
                        local_PC_Off_Value = value;
                    }
                }
            }

            /// <summary>
            /// Get, Value of On Temperature, in AUTO modes.
            /// </summary>
            public double Pot_On_Value
            {
                // Read-only here. The value is refreshed on every timer tick by
                // Log_Themperature_Add_Point.
                get
                {
                    return local_Pot_On_Value;
                }
            }

            /// <summary>
            /// Get, Value of Off Temperature, in AUTO modes.
            /// </summary>
            public double Pot_Off_Value
            {
                get
                {
                    return local_Pot_Off_Value;
                }
            }
            
            /// <summary>
            /// The four pot limits are cached only when the device echoes the written value
            /// exactly.
            /// </summary>
            public double Pot_On_Min_Value
            {
                get
                {
                    return local_Pot_On_Min_Value;
                }
                set
                {
                    if (SetPotOnMin(value) == true)
                    {
                        local_Pot_On_Min_Value = value;
                    }
                }
            }

            public double Pot_Off_Min_Value
            {
                get
                {
                    return local_Pot_Off_Min_Value;
                }
                set
                {
                    if (SetPotOffMin(value) == true)
                    {
                        local_Pot_Off_Min_Value = value;
                    }
                }
            }

            public double Pot_On_Max_Value
            {
                get
                {
                    return local_Pot_On_Max_Value;
                }
                set
                {
                    if (SetPotOnMax(value) == true)
                    {
                        local_Pot_On_Max_Value = value;
                    }
                }
            }

            public double Pot_Off_Max_Value
            {
                get
                {
                    return local_Pot_Off_Max_Value;
                }
                set
                {
                    if (SetPotOffMax(value) == true)
                    {
                        local_Pot_Off_Max_Value = value;
                    }
                }
            }

            /// <summary>
            /// Get Termostate firmware version.
            /// </summary>
            public string Firmware_Version
            {
                get
                {
                    return local_Firmware_Version;
                }
            }

            ///
            ///  --------------------------------- PUBLIC INTERFACE Methodes -------------------------
            ///

            /// <summary>
            /// This function turn on relay for "miliseconds" in millisecond. Relay will turn off when mine "miliseconds" has passed.
            /// </summary>
            /// <param name="miliseconds">Time in millisecond.</param>
            public void Turn_On_Relay_Miliseconds(double miliseconds)
            {
                // Sends a timed pulse and returns without waiting for it to end. The relay samples
                // taken before and after the command record the state on both sides of the send.
                Log_Relay_Add_Point();
                // The duration travels as text with three decimals through WriteTemp under command
                // 118; for example 2500 ms is sent as "2500.000". The write result is ignored.
                this.WriteTemp(118, miliseconds);
                Log_Relay_Add_Point();
            }

            


            /// <summary>
            /// Return WorkMode of In Index Value.
            /// </summary>
            /// <param name="Index">Index of enum.</param>
            public WorkMode Get_Work_Mode_From_Index(int Index)
            {
                // Maps a zero-based index to the WorkMode enum, whose values start at 1. Example:
                // index 3 gives PIDHeater, whose value is 4. Indexes out of range give Automatic.
                switch (Index)
                {
                    case 0:
                        return WorkMode.Automatic;
                        
                    case 1:
                        return WorkMode.PCControl;
                        
                    case 2:
                        return WorkMode.PCManual;
                        
                    case 3:
                        return WorkMode.PIDHeater;
                        
                    case 4:
                        return WorkMode.PIDCooler;
                       
                    default:
                        return WorkMode.Automatic;
                }
            }

            public PIDMode Get_PID_Mode_From_Index(int Index)
            {
                // Unlike the work mode mapping, this also sends the mode to the device for indexes
                // 0 to 3, ignoring the result. It does not change the cached PID_Mode, and the
                // default case sends nothing.
                switch (Index)
                {
                    case 0:
                        SetPIDMode(PIDMode.SetPoint);
                        return PIDMode.SetPoint;
                       

                    case 1:
                        SetPIDMode(PIDMode.InternalSensor);
                        return PIDMode.InternalSensor;
                       

                    case 2:
                        SetPIDMode(PIDMode.ExternalSensor);
                        return PIDMode.ExternalSensor;
                       

                    case 3:
                        SetPIDMode(PIDMode.DewPoint);
                        return PIDMode.DewPoint;
                        
                    default:
                        return PIDMode.SetPoint;
                }
            }

            /// <summary>
            /// Returns the raw cached reading without offset and without the infinity fallback that
            /// the properties apply.
            /// </summary>
            public double get_Temperature_From_Sensor(Sensor Sensor)
            {
                switch (Sensor)
                {
                        case Sensor.Internal:
                        return local_Temperature_Internal_Sensor;
                        
                        case Sensor.External:
                        return local_Temperature_External_Sensor;
                       
                }
                return local_Temperature_Internal_Sensor;
            }

            /// <summary>
            /// PointNo must lie within the list, or the List indexer throws. A Sensor value other
            /// than the two named ones returns PositiveInfinity.
            /// </summary>
            public double Get_Temperature_From_List(int PointNo,List<ThemperatureItem> PointList, Sensor Sensor)
            {
                if (Sensor == Sensor.External)
                {
                    return PointList[PointNo].Temperature_Ext;
                }
                else
                    if (Sensor == Sensor.Internal)
                    {
                        return PointList[PointNo].Temperature_Int;
                    }
                    
                    else 
                        return Double.PositiveInfinity;
            }

            /// <summary>
            /// List items are structs, so the indexer returns a copy. The changed copy has to be
            /// stored back into the list, or the edit would be lost.
            /// </summary>
            public void Set_Temperature_On_List(int PointNo, ref List<ThemperatureItem> PointList, Sensor Sensor, double Temperature)
            {
                
                ThemperatureItem item = PointList[PointNo];
                if (Sensor == Sensor.External)
                {
                    item.Temperature_Ext = Temperature;
                }
                if (Sensor == Sensor.Internal)
                {
                    item.Temperature_Int = Temperature;
                }
                PointList[PointNo] = item;
            }



            /// <summary>
            /// Classifies the recent slope of one sensor in two stages. The first smooths
            /// one-sample spikes among the newest five log entries. The second averages a window
            /// that ends two entries before the newest and compares its mean rise with the
            /// hysteresis. averageTemp receives the window's mean temperature.
            /// </summary>
            public TrendEnum TrendAnalizer(int NumberOfPointsForAnalize, double hysteresis, Sensor Sensor, ref double averageTemp)
            {


                // -------- Fast earlyExit -------------------------------
                List<ThemperatureItem> PointList = this.Log_Themperature;

                int NumberOfPointsForSkip = 5;
                // Stage one needs at least five samples: ec0 is the oldest and ec4 the newest of
                // the last five. With fewer, the result is Unknown and averageTemp is untouched.
                int currentPointNo = PointList.Count - NumberOfPointsForSkip;
                if (currentPointNo < 0)
                {
                    return TrendEnum.Unknown;

                }
                if (PointList.Count - NumberOfPointsForSkip < 0)
                {
                    return TrendEnum.Unknown;
                }
                if (currentPointNo + NumberOfPointsForSkip > PointList.Count)
                    return TrendEnum.Unknown;
                // ------------------------------------------


                // Fix last Points
                double ec0 = Get_Temperature_From_List(currentPointNo, PointList, Sensor);
                double ec1 = Get_Temperature_From_List(currentPointNo + 1, PointList, Sensor);
                double ec2 = Get_Temperature_From_List(currentPointNo + 2, PointList, Sensor);
                double ec3 = Get_Temperature_From_List(currentPointNo + 3, PointList, Sensor);
                double ec4 = Get_Temperature_From_List(currentPointNo + 4, PointList, Sensor);

                // Check For fast error In points and switches algorithm to fast mode
                if ( (ec0 == ec2 && ec0==ec3) )
                {
                    // [ec0,ec1,{ec0},ec3,ec4]
                    Set_Temperature_On_List(currentPointNo + 1, ref PointList, Sensor, ec0);
                }
                // PointList is the same object as Log_Themperature, so these writes change the
                // stored log for every later reader. The ec values were captured before any write,
                // so each condition compares the original readings.
                if ((ec0 == ec1 && ec0 == ec3))
                {
                    // [ec0,{ec0},ec2,ec3,ec4]
                    Set_Temperature_On_List(currentPointNo + 2, ref PointList, Sensor, ec0);
                }
                // Example: the last five readings 20.0, 20.3, 19.8, 20.0, 20.1 give ec0 equal to
                // ec3, so the two middle readings are overwritten with 20.0.
                if (ec0 == ec3)
                {
                    // [ec0,{ec0},ec2,{ec0},ec4] 
                    Set_Temperature_On_List(currentPointNo + 1, ref PointList, Sensor, ec0);
                    Set_Temperature_On_List(currentPointNo + 2, ref PointList, Sensor, ec0);
                }
                // When the oldest and newest of the five match, all three readings between them
                // are flattened to that value.
                if (ec0 == ec4)
                {
                        // [ec0,{ec0},ec2,{ec0},{ec0}] 
                        Set_Temperature_On_List(currentPointNo + 1, ref PointList, Sensor, ec0);
                        Set_Temperature_On_List(currentPointNo + 2, ref PointList, Sensor, ec0);
                        Set_Temperature_On_List(currentPointNo + 3, ref PointList, Sensor, ec0);
                }



                // -------- Fast earlyExit -------------------------------
                NumberOfPointsForSkip = 2;
                // Stage two needs Count of at least N+2. Example: N=5 and Count=12 give a start of
                // 5, averaging entries 5 to 9 and skipping the two newest. The 180-sample long
                // window needs 182 samples, about three minutes at the default 1 s tick.
                currentPointNo = PointList.Count - NumberOfPointsForAnalize - NumberOfPointsForSkip;
                if (currentPointNo < 0)
                {
                    return TrendEnum.Unknown;

                }
                if (PointList.Count - NumberOfPointsForSkip < NumberOfPointsForAnalize)
                {
                    return TrendEnum.Unknown;
                }
                if (currentPointNo + NumberOfPointsForAnalize > PointList.Count - NumberOfPointsForSkip)
                    return TrendEnum.Unknown;
                // ------------------------------------------

                double offset = 0;
                // averageTemp is cleared only after the early exits, so an Unknown result leaves
                // the caller's previous average in place.
                averageTemp = 0;
                double averageOffset = 0;
                // Each offset is measured from the window's first sample, so the mean offset grows
                // with a steady slope rather than with the absolute temperature.
                for (int i = currentPointNo; i < currentPointNo + NumberOfPointsForAnalize; i++)
                {
                    offset = Get_Temperature_From_List(i, PointList, Sensor) - Get_Temperature_From_List(currentPointNo, PointList, Sensor);
                    averageOffset += offset;
                    averageTemp += Get_Temperature_From_List(i, PointList, Sensor);
                }
                // Example: samples 20.0, 20.1, 20.2, 20.3 and 20.4 give offsets 0 to 0.4 with a
                // mean of 0.2. Against a hysteresis of 0.1 that is Ascending, and the mean
                // temperature is 20.2.
                averageOffset /= NumberOfPointsForAnalize;
                averageTemp /= NumberOfPointsForAnalize;

                // A mean exactly equal to plus or minus the hysteresis counts as Constans;
                // anything below the negative bound falls through to Descending.
                if (averageOffset > hysteresis)
                {
                    return TrendEnum.Ascending;
                }
                else if (averageOffset >= -hysteresis & averageOffset <= hysteresis)
                {
                    return TrendEnum.Constans;
                }
                else if (averageOffset < hysteresis)
                {
                    return TrendEnum.Descending;
                }

                // Reached only when the mean offset is NaN, because every comparison above is then
                // false.
                return TrendEnum.Unknown;
            } // TrendAnalizer

            /// <summary>
            /// Both lengths count log samples, not seconds; they match seconds only while the timer
            /// interval is 1000 ms.
            /// </summary>
            public int Trend_Short_Length = 5;
            public int Trend_Long_Length = 180;

            /// <summary>
            /// Last finite raw readings. The temperature properties return them while the device
            /// reports errors.
            /// </summary>
            double Last_Local_Temperature_Internal_Sensor = 0;
            double Last_Local_Temperature_External_Sensor = 0;

            /// <summary>
            /// Status text naming the trend being awaited; Wait_For_Trend resets it to "---" only
            /// when it ends by match or by switch-off.
            /// </summary>
            public string Wait_For_Trand_Info  = "---";
            /// <summary>
            /// Polls the short trend of the chosen sensor every 100 ms. It relies on timer ticks
            /// running during Pause, since those are what update the trend fields. It returns the
            /// elapsed seconds when the trend matches, when PID_State_ON_OFF becomes 0, or when the
            /// time limit passes.
            /// </summary>
            public double Wait_For_Trend
            (
                int PointsForAnalize, 
                double hysteresis, 
                TrendEnum trend1, 
                Sensor Sensor, 
                double Trend_Max_Waiting_Time_In_Seconds)
            {


                Wait_For_Trand_Info = "Wait For: " + Environment.NewLine + Convert.ToString(trend1);

                DateTime t1 = DateTime.Now;
                DateTime t2 = DateTime.Now;

                double CalctimerTimeInSec = (t2 - t1).TotalSeconds;
                double lastTemp = Temperature_External_Sensor;
                TrendEnum Trend = TrendEnum.Unknown;

                // Wait for trend
                while (true)
                {

                    // The trend is read before the pause, so the value compared below is up to one
                    // pause old.
                    if (Sensor == Sensor.External)
                    {
                        Trend = Trend_Short_External;
                    }
                    if (Sensor == Sensor.Internal)
                    {
                        Trend=Trend_Short_Internal;
                    }


                    // Message pumping here lets TimerEventProcessor refresh the trends and lets
                    // the user switch the PID off.
                    Pause(100);

                    // Elapsed time is rounded to whole seconds for the limit check. With a limit
                    // of 180, the loop leaves at about 180.5 to 181 s and returns 181.
                    CalctimerTimeInSec = Convert.ToInt32((DateTime.Now - t1).TotalSeconds);

                    // Jesli znalazlem interesujacy mnie trend to wychodze
                    if (Trend == trend1) break;

                    // Jesli system zostal wylaczony to przerwij oczekiwanie
                    if (this.PID_State_ON_OFF == 0)
                    {
                        break;
                    }
                    // On timeout the rounded value is returned and the status text is left showing
                    // the awaited trend.
                    if (CalctimerTimeInSec > Trend_Max_Waiting_Time_In_Seconds)
                    {
                        return CalctimerTimeInSec;
                    }
                }
                // A match or a switch-off returns the exact elapsed seconds, with fractions.
                t2 = DateTime.Now;
                CalctimerTimeInSec = (t2 - t1).TotalSeconds;
                Wait_For_Trand_Info = "---";
                return CalctimerTimeInSec;
            }


            /// <summary>
            /// Get or set, value of Sensor Offset [C].
            /// </summary>
            public double Sensor_Offset_INT
            {
                
                get
                {
                    return local_Sensor_Offset_INT;
                }
                // The new offset applies at once to the temperature properties and to future log
                // entries; entries already logged keep the old offset. The device write result is
                // ignored.
                set
                {
                    local_Sensor_Offset_INT = value;
                    Set_Sensor_Offset_INT(ref local_Sensor_Offset_INT); 
                }
            }
                /// <summary>
                /// Get or set, value of Sensor Offset [C].
                /// </summary>
            public double Sensor_Offset_EXT
                {
                
                get
                {
                    return local_Sensor_Offset_EXT;
                }
                set
                {
                    local_Sensor_Offset_EXT = value;
                    Set_Sensor_Offset_EXT(ref local_Sensor_Offset_EXT);
                }
            }
                /// <summary>
                /// This variable contain time in seconds which relay switch ON state.
                /// </summary>
            public double PID_Heater_On_Time_In_Seconds
                {
                    get
                    {
                        return local_PID_Heater_On_Time_In_Seconds;
                    }
                    // Like the other PID setters, this caches the value first and then writes it
                    // with WriteTemp, ignoring whether the device accepted it.
                    set
                    {
                        local_PID_Heater_On_Time_In_Seconds = value;
                        Set_PID_Heater_On_Time_In_Seconds(ref local_PID_Heater_On_Time_In_Seconds);
                    }
            }

            /// <summary>
            /// This variable contain temperature difference in °C/s when relay is ON.
            /// </summary>
            public double PID_DeltaT_On_Seconds_Heating
                {
                    get
                    {
                        return local_PID_DeltaT_On_Seconds_Heating;
                    }
                    // Used as the divisor that turns a temperature gap into relay on-time in
                    // PID_Main_PID_Heater. PID_Calibration overwrites it with its measured rate.
                    set
                    {
                        local_PID_DeltaT_On_Seconds_Heating = value;
                        Set_PID_DeltaT_On_Seconds_Heating(ref local_PID_DeltaT_On_Seconds_Heating);
                    }
            }
                /// <summary>
                /// Histeresis in °C. Power system OFF or ON when |SetPoint-Temperature| is not above Histeresis.
                /// </summary>
            public double PID_Histeresis
                {
                    get
                    {
                        return local_PID_Histeresis;
                    }
                    set
                    {
                        local_PID_Histeresis = value;
                        Set_PID_Histeresis(ref local_PID_Histeresis);
                    }
                }
                /// <summary>
                /// How many seconds delay relay signal must to be on, until temperature increase.
                /// </summary>
            public double PID_Heater_Inertia_Time_In_Seconds
                {
                    get
                    {
                        return local_PID_Heater_Inertia_Time_In_Seconds;
                    }
                    set
                    {
                        local_PID_Heater_Inertia_Time_In_Seconds = value;
                        Set_PID_Heater_Inertia_Time_In_Seconds(ref local_PID_Heater_Inertia_Time_In_Seconds);
                    }
                }
                /// <summary>
                /// How many seconds delays, until from last power OFF to temperature decrease.
                /// </summary>
            public double PID_Heater_Temperature_Asceding_Time_In_Seconds
                {
                    get
                    {
                        return local_PID_Heater_Temperature_Asceding_Time_In_Seconds;
                    }
                    set
                    {
                        local_PID_Heater_Temperature_Asceding_Time_In_Seconds = value;
                        Set_PID_Heater_Temperature_Asceding_Time_In_Seconds(ref local_PID_Heater_Temperature_Asceding_Time_In_Seconds);
                    }
                }

                /// <summary>
                /// Get or set PID mode { SetPoint , InternalSensor , ExternalSensor , DewPoint}
                /// </summary>
            public PIDMode PID_Mode
                {
                    get
                    {
                        return local_PID_Mode;
                    }
                    // The mode is sent to the device and cached, like Sensor_Work_Mode.
                    set
                    {
                        SetPIDMode(value);
                        local_PID_Mode = value;
                    }
                }
                /// <summary>
                /// Set Point Temperature in °C.
                /// </summary>
            public double PID_Set_Point_Temperature
                {
                    get
                    {
                        return local_PID_Set_Point_Temperature;
                    }
                    // In SetPoint mode this value is the target directly. The heater loop also
                    // uses it, without offset, when sizing the calibration pulse.
                    set
                    {
                        local_PID_Set_Point_Temperature = value;
                        Set_PID_Set_Point_Temperature(ref local_PID_Set_Point_Temperature);
                    }
                }

                /// <summary>
                /// Offset to Set Point Temperature in °C.
                /// </summary>
            public double PID_Set_Point_Temperature_Offset
                {
                    get
                    {
                        return local_PID_Set_Point_Temperature_Offset;
                    }
                    set
                    {
                        local_PID_Set_Point_Temperature_Offset = value;
                        Set_PID_Set_Point_Temperature_Offset(ref local_PID_Set_Point_Temperature_Offset);
                    }
                }

                /// <summary>
                /// This temperature dedine when begin calibration in degree Celsium.
                /// </summary>
            public double PID_Calibration_Temperature
                {
                    get
                    {
                        return local_PID_Calibration_Temperature;
                    }
                    // The heater loop runs a new calibration whenever its target exceeds this
                    // temperature by more than 1 °C. Each calibration resets it to the temperature
                    // measured at its start.
                    set
                    {
                        local_PID_Calibration_Temperature = value;
                        Set_PID_Calibration_Temperature(ref local_PID_Calibration_Temperature);
                    }
                }

                /// <summary>
                /// Relative humidity in % in range [0-1].
                /// </summary>
            public double PID_Humidity
                {
                    get
                    {
                        return local_PID_Humidity;
                    }
                    // Besides writing the humidity to the device, this recomputes the dew point
                    // from the internal sensor's short average at this moment; later temperature
                    // changes do not update it.
                    set
                    {
                        local_PID_Humidity = value;
                        Set_PID_Humidity(ref local_PID_Humidity);

                        local_PID_Dew_Point = Dew_Point(local_PID_Humidity, Sensor.Internal);

                    }
                }

                /// <summary>
                /// Dew Point in °C.
                /// </summary>
            public double PID_Dew_Point
                {
                    get
                    {
                        return local_PID_Dew_Point;
                    }
                    set
                    {
                        local_PID_Dew_Point = value;
                    }
                }

                /// <summary>
                /// Este Value ON or OFF PID Algorithm { 1=ON , 0=OFF}
                /// </summary>
            public int PID_State_ON_OFF
                {
                    get
                    {
                        return local_PID_State_ON_OFF;
                    }
                    // The value is written to the device as well. Wait_For_Trend and
                    // PID_Main_PID_Heater end their loops once this reads 0.
                    set
                    {
                        local_PID_State_ON_OFF = value;
                        Set_PID_State_ON_OFF(ref local_PID_State_ON_OFF);
                    }
                }

                /// <summary>
                /// How long is waited for calibrating sensor before error.
                /// </summary>
            public double PID_Max_Wait_Time_For_Calibrate_In_Seconds
                {
                    get
                    {
                        return local_PID_Max_Wait_Time_For_Calibrate_In_Seconds;
                    }
                    // Cached and written to the device like the other PID parameters.
                    set
                    {
                        local_PID_Max_Wait_Time_For_Calibrate_In_Seconds = value;
                        Set_PID_Max_Wait_Time_For_Calibrate_In_Seconds(ref local_PID_Max_Wait_Time_For_Calibrate_In_Seconds);
                    }
                }

                /// <summary>
                /// Calculate Dew Point.
                /// </summary>
                /// <param name="RelativeHumidity">Humidity in "%".</param>
                /// <param name="Sensor">What sensor is relevant: External or Internal.</param>
                /// <returns>Dew Point Temperature in "°C".</returns>
            public double Dew_Point(double RelativeHumidity, Sensor Sensor)
                {
                    // Uses the short average, not the latest reading, so the dew point follows the
                    // smoothed temperature. A sensor value other than the two named ones leaves T
                    // at 0.
                    double T = 0;
                    if (Sensor == Sensor.External)
                    {
                        T = Avg_Short_Temperature_External_Sensor;
                    }
                    if (Sensor == Sensor.Internal)
                    {
                        T = Avg_Short_Temperature_Internal_Sensor;
                        
                    }
                    // Multiplying by 100 here and by 0.01 below cancel, so the input is
                    // effectively the fraction from 0 to 1.
                    double RH = 100 * RelativeHumidity;
                    // Magnus-type vapour pressure in hPa. Example: T=20 and a fraction of 0.70
                    // give about 16.33, whose logarithm is about 2.793. The next lines give
                    // (679.0-440.1)/(19.43-2.793), about 14.4 °C.
                    double gamma = RH * 0.01 * 6.112 * Math.Exp(17.62 * T / (T + 243.12));
                    double nominator = 243.12 * Math.Log(gamma) - 440.1;
                    double denominator = 19.43 - Math.Log(gamma);
                    double DP = nominator / denominator ;
                    return DP;
                }
                /// <summary>
                /// Return set point temperature for current PID mode, with offset.
                /// </summary>
            public double Get_SetPoint_With_Offset()
                {
                    // Example: in InternalSensor mode with a short average of 21.3 and an offset
                    // of 2, the target is 23.3. SetPoint mode ignores the offset.
                    double offset = this.PID_Set_Point_Temperature_Offset;
                    switch (this.PID_Mode)

                    {
                        case PIDMode.SetPoint:
                            return this.PID_Set_Point_Temperature;

                        case PIDMode.InternalSensor:
                            return this.Avg_Short_Temperature_Internal_Sensor + offset;

                        case PIDMode.ExternalSensor:
                            return this.Avg_Short_Temperature_External_Sensor + offset;

                        case PIDMode.DewPoint:
                            return this.PID_Dew_Point + offset;

                        default:
                            return PID_Set_Point_Temperature;
                    }
                }

                /// <summary>
                /// Call intnernaly while PID Mode is "PID Heater" mode. 
                /// (1) Start in Heater Mode. 
                /// (2) If set point is more than 1 °C above calibration temperature, run PID_Calibration.
                /// (3) Turn on relay for calculated time and wait for temperature trends.
                /// </summary>
            public void PID_Main_PID_Heater()
            {
                // Runs for as long as the PID stays on, blocking its caller but pumping messages
                // through Pause. Each pass measures the gap between target and external
                // temperature, calibrates first when the target is well above the last calibration
                // temperature, then fires one sized relay pulse and waits for the rise and the
                // fall.
                if (PID_State_ON_OFF == 1)
                {
                    // Fixes the sample period at 1 s, so trend windows and the waits below count
                    // in seconds.
                    Thermostate_Timer_Interval = 1000;
                    // Goes through the property, so the mode is also sent to the device.
                    Sensor_Work_Mode = WorkMode.PIDHeater;
                    double CurrentTemp = 0;
                    double TempOffset = 0;
                    double ThermalPowerPerSecond = 0;
                    double Time = 0;
                    double HeaterInertiaTime = 0;
                    double HeaterAscedingTimeInSeconds = 0;

                    double SetPointWithOffset;

                    // Wait First chart data for trends
                    if (Log_Themperature.Count < this.Trend_Short_Length + 1)
                    {
                        // Trend analysis needs at least Trend_Short_Length+1 samples, which is 6
                        // by default, before the loop starts.
                        do
                        {
                            Pause(1000);
                        } while (Log_Themperature.Count < this.Trend_Short_Length + 1);
                    }

                    // Begin algoritm
                    do
                    { 
                        // Control always follows the external sensor, whatever PID_Mode selects as
                        // the target source.
                        CurrentTemp = Temperature_External_Sensor;
                        SetPointWithOffset = Get_SetPoint_With_Offset();


                        // A zero or negative gap skips everything below, so the loop just rechecks
                        // about once a second until heating is needed or the PID is switched off.
                        TempOffset = SetPointWithOffset - CurrentTemp;
                        // Besides pacing the loop, this pause lets timer ticks and UI events run
                        // between passes.
                        Pause(1000);
                        PID_Current_State_Info = "Set on : " + Environment.NewLine + SetPointWithOffset.ToString("00.0", System.Globalization.CultureInfo.CurrentCulture) + " °C";

                        if (TempOffset > 0)
                        {
                            // Large gaps are approached in halves. Example: target 30 and current
                            // 25 give a gap of 5, so this pass aims at 27.5.
                            if (TempOffset > 2)
                            {
                                TempOffset = TempOffset / 2;
                                SetPointWithOffset = CurrentTemp + TempOffset;
                            }



                            // Compared against the possibly halved target, so halving can postpone
                            // a calibration until the temperature has climbed closer.
                            double CalibrationTempOffset = SetPointWithOffset - this.PID_Calibration_Temperature;

                            // After a calibration, PID_Calibration_Temperature holds that run's
                            // start temperature. A new calibration happens only when the target
                            // again rises more than 1 °C above it.
                            if (CalibrationTempOffset > 1)
                            {
                                HeaterAscedingTimeInSeconds = this.PID_Heater_Temperature_Asceding_Time_In_Seconds;

                                // Wait until temp is constans
                                Wait_For_Trend(
                                    this.Trend_Short_Length,
                                    this.PID_Histeresis,
                                    TrendEnum.Constans,
                                    Sensor.External,
                                    180);

                                // Wait until temp falls
                                Wait_For_Trend(
                                    this.Trend_Short_Length,
                                    this.PID_Histeresis,
                                    TrendEnum.Descending,
                                    Sensor.External,
                                    180);

                                // Sizes the calibration pulse from the raw set point without
                                // offset or halving, and writes that on-time to the device through
                                // the property. PID_Calibration then uses it as its pulse length.
                                // Before a first calibration the rate is 0, so the stored on-time
                                // is kept.
                                CurrentTemp = Temperature_External_Sensor;
                                TempOffset = this.PID_Set_Point_Temperature - CurrentTemp;
                                ThermalPowerPerSecond = PID_DeltaT_On_Seconds_Heating;
                                // Example: set point 25, current 22 and a rate of 0.1 °C/s give a
                                // 30 s calibration pulse.
                                Time = TempOffset / ThermalPowerPerSecond;
                                if (ThermalPowerPerSecond > 0) this.PID_Heater_On_Time_In_Seconds = Time;

                                // The calibration waits allow twice the sum of inertia and rise
                                // times; for example, 20 s and 60 s allow 160 s per wait.
                                PID_Calibration(Sensor.External, 2 * ( this.PID_Heater_Inertia_Time_In_Seconds + this.PID_Heater_Temperature_Asceding_Time_In_Seconds) );
                            }
                            // Get data from async actual value
                            ThermalPowerPerSecond = PID_DeltaT_On_Seconds_Heating;
                            // Reloads the parameters, since a calibration just above may have
                            // changed them, and recomputes the gap with the same halving rule.
                            HeaterInertiaTime = this.PID_Heater_Inertia_Time_In_Seconds;
                            HeaterAscedingTimeInSeconds = this.PID_Heater_Temperature_Asceding_Time_In_Seconds;
                            SetPointWithOffset = Get_SetPoint_With_Offset();
                            CurrentTemp = Temperature_External_Sensor;
                            TempOffset = SetPointWithOffset - CurrentTemp;
                            // Example: a gap of 1.5 °C at 0.05 °C/s gives Time = 30, so the relay
                            // is driven for 30000 ms.
                            if (TempOffset > 2)
                            {
                                TempOffset = TempOffset / 2;
                                SetPointWithOffset = CurrentTemp + TempOffset;
                            }


                            // Calculate On Time; with no heating rate yet there is no pulse.
                            Time = TempOffset / ThermalPowerPerSecond;

                            if (Time > 0 & ThermalPowerPerSecond > 0)
                            {
                                // The pulse is sent, then half the inertia time is paused (Pause
                                // takes milliseconds, so inertia×500 is half). The loop then waits
                                // up to the inertia time for a rise and up to the rise time for a
                                // fall before the next pass.
                                PID_Current_State_Info = "Relay ON: " + Environment.NewLine + Time.ToString("00.00", System.Globalization.CultureInfo.CurrentCulture) + " s";
                              
                                // Turn on Relay
                                Turn_On_Relay_Miliseconds(1000*Time);

                                //Wait While temperature not going up
                                Pause(HeaterInertiaTime*500);

                                // Wait while temp is going up
                                Wait_For_Trend(
                                    this.Trend_Short_Length,
                                    this.PID_Histeresis,
                                    TrendEnum.Ascending,
                                    Sensor.External,
                                    HeaterInertiaTime);

                                // Wait for temperature falls
                                Wait_For_Trend(
                                    this.Trend_Short_Length,
                                    this.PID_Histeresis,
                                    TrendEnum.Descending,
                                    Sensor.External,
                                    HeaterAscedingTimeInSeconds);

                            }


                        }

                      

                    } while (this.PID_State_ON_OFF == 1);
                    // Cleared only once the loop ends because PID_State_ON_OFF is no longer 1.
                    PID_Current_State_Info = "---";

                }
            }

            /// <summary>
            /// Scans StartPoint to LastPoint inclusive. Example: values 20.1, 20.6, 20.4 return
            /// 20.6. Both indexes must lie within the list.
            /// </summary>
            double Find_Max_Temperature(int StartPoint, int LastPoint, List<ThemperatureItem> PointList, Sensor Sensor)
            {
                double Maximum = Get_Temperature_From_List(StartPoint, PointList, Sensor);
                for (int i = StartPoint + 1; i <= LastPoint; i++)
                {
                    double Temp = Get_Temperature_From_List(i, PointList, Sensor);
                    if (Temp > Maximum)
                    {
                        Maximum = Temp;
                    }
                }
                return Maximum;
            }

            /// <summary>
            /// Walks backwards from StartPoint while readings equal the reading there. It returns
            /// the first index of that run of equal readings; for example, 20.0 at 7 and 20.5 at 8
            /// to 10, starting from 10, return 8. It looks no lower than index 2.
            /// </summary>
            int Find_First_Constant_Point(List<ThemperatureItem> PointList, int StartPoint, Sensor Sensor)
            {
                int LastPoint = StartPoint;
                double CurrentTemp = Get_Temperature_From_List(LastPoint, PointList, Sensor);
                double lastTemp = CurrentTemp;
                do
                {
                    lastTemp = Get_Temperature_From_List(LastPoint, PointList, Sensor);
                    LastPoint--;
                    if (LastPoint <= 1)
                    {
                        break;
                    }
                } while (lastTemp == CurrentTemp);
                return lastTemp == CurrentTemp ? LastPoint + 1 : LastPoint + 2;
            }

            /// <summary>
            /// Data in this PID_Calibration is automatic written in PID_Calibration_Temperature, PID_DeltaT_On_Seconds_Heating, PID_Heater_Inertia_Time_In_Seconds, PID_Heater_Temperature_Asceding_Time_In_Seconds
            /// 
            ///  (1) - Wait until temp become constans
            ///  (2) - Turn on Heater and save TemperatureStart and memorize time
            ///  (3) - Wait until temp becom higher higher
            ///  (4) - Calculate inertial time
            ///  (5) - Wait until begin temp falling down
            ///  (6) - Calculate time from last impuls to falling temp
            ///  (7) - Calculate Deltha T
            /// </summary>
            public void PID_Calibration(Sensor Sensor, double Max_Waiting_Time_In_Seconds)
            {
                // Measures the heater response with one pulse. It records the start temperature,
                // fires the configured on-time, times the rise and the fall, and derives the
                // heating rate. The four old parameters are saved first so they can be put back if
                // the results fail the checks at the end.
                double PID_Calibration_Temperature_Backup = PID_Calibration_Temperature;
                double PID_DeltaT_On_Seconds_Heating_Backup = PID_DeltaT_On_Seconds_Heating;
                double PID_Heater_Inertia_Time_In_Seconds_Backup = PID_Heater_Inertia_Time_In_Seconds;
                double PID_Heater_Temperature_Asceding_Time_In_Seconds_Backup = PID_Heater_Temperature_Asceding_Time_In_Seconds;


                PID_Current_State_Info = "Calibration";

                //First TurnOn Enabled
                this.PID_State_ON_OFF = 1;
                // Switching the PID on goes through the property, so it is written to the device;
                // the trend waits below stop early only if it is switched off again. The loop then
                // waits for enough samples for trends.
                do
                {
                    Pause(1000);
                }while ( Log_Themperature.Count< Trend_Short_Length+1);
                double PID_Calibration_Temperature_Local = 0;
                double PID_Last_Temp = 0;
                int CurrentPointNo=0,StartPoint=0,LastPoint=0;
                // The pulse length is copied once, so the on-time used for the rate below matches
                // the pulse actually sent.
                double Heater_On_Time_In_Seconds = this.PID_Heater_On_Time_In_Seconds;

                // Save actual temperature
                CurrentPointNo = Log_Themperature.Count - 1;
                // Temperatures are taken from the log for the Sensor argument, while both trend
                // waits follow the external sensor.
                PID_Calibration_Temperature_Local = Get_Temperature_From_List(CurrentPointNo, Log_Themperature, Sensor);
                // Written immediately through the property, so the device holds the new
                // calibration temperature even while the run is still in progress.
                this.PID_Calibration_Temperature = PID_Calibration_Temperature_Local;

                // Turn on Relay
                Turn_On_Relay_Miliseconds(1000 *Heater_On_Time_In_Seconds );

                // Wait for temperature asceding
                this.PID_Heater_Inertia_Time_In_Seconds = Wait_For_Trend(
                    this.Trend_Short_Length,
                    this.PID_Histeresis,
                    TrendEnum.Ascending,
                    Sensor.External,
                    Max_Waiting_Time_In_Seconds)- Heater_On_Time_In_Seconds ;

                // Save last Point
                StartPoint = Log_Themperature.Count - 1;
                DateTime StartPointTime = Log_Themperature[StartPoint].data;
                // Inertia is the time to an Ascending trend minus the pulse length; for example,
                // 25 s minus 10 s gives 15 s. The newest log entry at that moment marks the start
                // of the rise.
                PID_Current_State_Info = "Inertia= " + Environment.NewLine + this.PID_Heater_Inertia_Time_In_Seconds.ToString("00.00", System.Globalization.CultureInfo.CurrentCulture) + " s";

                // Wait for temperature descending
                this.PID_Heater_Temperature_Asceding_Time_In_Seconds = Wait_For_Trend(
                    this.Trend_Short_Length,
                    this.PID_Histeresis,
                    TrendEnum.Descending,
                    Sensor.External,
                    Max_Waiting_Time_In_Seconds);

                // Save last Point
                LastPoint = Log_Themperature.Count - 1;
                // A full log drops its oldest entries while waiting, which moves the rise start
                // down; it is found again by its time, or is the oldest entry left.
                StartPoint = Log_Themperature.FindIndex(item => item.data >= StartPointTime);



                // find maxmum temp
                PID_Last_Temp = Find_Max_Temperature(StartPoint, LastPoint, Log_Themperature, Sensor);

                // The search starts five entries back from the newest, which is the window that
                // trend repair may have flattened, and finds where the latest plateau began.
                int FirstConstPoint = Find_First_Constant_Point(Log_Themperature, Log_Themperature.Count - 5, Sensor);
                // Replaces the wait time assigned just above with the span between the logged
                // timestamps of the rise start and the plateau start.
                this.PID_Heater_Temperature_Asceding_Time_In_Seconds =
                    (Log_Themperature[FirstConstPoint].data - Log_Themperature[StartPoint].data).TotalSeconds;


                // Calaculate PID_DeltaT_On_Seconds_Heating
                double deltaT = PID_Last_Temp - PID_Calibration_Temperature_Local;
                // Example: a start of 20.0 °C, a peak of 21.2 °C and a 10 s pulse give 0.12 °C per
                // second of on-time. A pulse of 0 s gives a rate of 0, which fails the checks.
                this.PID_DeltaT_On_Seconds_Heating = Heater_On_Time_In_Seconds > 0 ? deltaT / Heater_On_Time_In_Seconds : 0;
                // All four results must be positive, with zero inertia allowed, or the run counts
                // as failed.
                if (deltaT > 0 & this.PID_DeltaT_On_Seconds_Heating > 0 & this.PID_Heater_Temperature_Asceding_Time_In_Seconds > 0 & this.PID_Heater_Inertia_Time_In_Seconds >= 0 )
                {
                    PID_Current_State_Info = "Calibration Finish";
                }
                else
                {
                    PID_Current_State_Info = "Calibration Error" + Environment.NewLine +
                        "Restore old values";

                    // Restoring goes through the properties, so the old values are also written
                    // back to the device.
                    PID_Calibration_Temperature = PID_Calibration_Temperature_Backup;
                    PID_DeltaT_On_Seconds_Heating = PID_DeltaT_On_Seconds_Heating_Backup;
                    PID_Heater_Inertia_Time_In_Seconds = PID_Heater_Inertia_Time_In_Seconds_Backup;
                    PID_Heater_Temperature_Asceding_Time_In_Seconds = PID_Heater_Temperature_Asceding_Time_In_Seconds_Backup;

                }


            }
            ///
            ///  --------------------------------- PRIVATE INTERFACE Methodes -------------------------
            ///

            bool Connect(string PortName)
            {
                // The port is opened and probed with one internal temperature read. Any exception,
                // such as a port that is busy or missing, returns false.
                try
                {
                    // The device is spoken to at 19200 baud, 8 data bits, no parity and one stop
                    // bit.
                    Port = new SerialPort(PortName, 19200, Parity.None, 8, StopBits.One);

                    // A short read timeout makes a silent port fail fast: each attempt gives up
                    // after about 200 ms.
                    Port.ReadTimeout = 200;
                    Port.WriteTimeout = 100;

                    Port.Open();

                    double Temp = 0;

                    // The probe uses the full retry path of Command, and the port is closed again
                    // when no valid reply comes back.
                    bool returnValue = GetTempInt(ref Temp);
                    if (returnValue == false) Port.Close();
                    // A reconnected device samples again; Disconnect stopped its timer.
                    else local_Timer.Start();
                    return returnValue;
                }
                catch
                {
                    return false;
                }
            }
            bool Disconnect()
            {
                try
                {
                    // Sampling stops first, since a tick on the closed port would throw.
                    local_Timer.Stop();
                    // Closing only an open port lets this succeed on a port that was already
                    // closed.
                    if (Port.IsOpen == true)
                        Port.Close();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// The pot limit setters send their value as text through WriteTemp, each under its own
            /// command code, and succeed only on an exact echo.
            /// </summary>
            bool SetPotOnMin(double temp)
            {
                return WriteTemp(66, temp);
            }

            bool SetPotOnMax(double temp)
            {
                return WriteTemp(67, temp);
            }

            bool SetPotOffMin(double temp)
            {
                return WriteTemp(68, temp);
            }

            bool SetPotOffMax(double temp)
            {
                return WriteTemp(69, temp);
            }
            /// <summary>
            /// The pot limit getters parse the reply as a decimal number and leave the argument
            /// unchanged when the exchange or the parse fails.
            /// </summary>
            bool GetPotOnMin(ref double temp)
            {
                return ReadTemp(70, ref temp);
            }

            bool GetPotOnMax(ref double temp)
            {
                return ReadTemp(71, ref temp);
            }

            bool GetPotOffMin(ref double temp)
            {
                return ReadTemp(72, ref temp);
            }

            bool GetPotOffMax(ref double temp)
            {
                return ReadTemp(73, ref temp);
            }
            /// <summary>
            /// Temperature and pot getters share ReadTemp, so a reply of "Err" becomes
            /// PositiveInfinity and still counts as success.
            /// </summary>
            bool GetTempOn(ref double pot)
            {
                return ReadTemp(51, ref pot);
            }
            bool GetTempOff(ref double pot)
            {
                return ReadTemp(52, ref pot);
            }
            /// <summary>
            /// Also serves as the connection probe in Connect.
            /// </summary>
            bool GetTempInt(ref double temp)
            {
                return ReadTemp(49, ref temp);
            }
            bool GetTempExt(ref double temp)
            {
                return ReadTemp(50, ref temp);
            }

            bool SetWorkMode(WorkMode wm)
            {
                byte[] Buffer = new byte[2];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x36; // 54
                // The mode travels as an ASCII digit: PIDHeater, value 4, is sent as 0x34.
                Buffer[1] = (byte)((int)wm+0x30); // automatic = 1

                if (Command(Buffer, ref RxData) == true)
                {
                    // The reply must carry the raw enum value, 0x04 for PIDHeater, not the digit
                    // that was sent.
                    if (RxData[0] == (byte)wm) // automatic = 1
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;

            }
            bool GetWorkMode(ref WorkMode wm)
            {
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x57; // 87


                if (Command(Buffer, ref RxData) == true)
                {
                    // The whole reply text must equal one of the names below; any other text
                    // returns false and leaves wm unchanged.
                    var ascii = Encoding.UTF8.GetString(RxData);
                    switch (ascii)
                    {
                        case "Automatic":
                            wm = WorkMode.Automatic;
                            break;
                        case "PCControl":
                            wm = WorkMode.PCControl;
                            break;
                        case "PCManual":
                            wm = WorkMode.PCManual;
                            break;
                        case "PIDHeater":
                            wm = WorkMode.PIDHeater;
                            break;
                        case "PIDCooler":
                            wm = WorkMode.PIDCooler;
                            break;
                            default: return false;
                    }
                    return true;

                }
                else
                    return false;

            }
            bool SetSensor(Sensor tr)
            {
                byte[] Buffer = new byte[2];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x37; // 55
                // The sensor travels as an ASCII digit, so External (2) is sent as 0x32 and must
                // come back as 0x02.
                Buffer[1] = (byte)((int)tr + 0x30); // Internal

                if (Command(Buffer, ref RxData) == true)
                {
                    if (RxData[0] == (byte)tr) // Internal
                    {
                        return true;
                    }
                    else
                        return false;

                }
                else
                    return false;
            }
            bool GetSensor(ref Sensor IntExt)
            {
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x53; // 83


                if (Command(Buffer, ref RxData) == true)
                {
                    // The reply must be the full word; anything else returns false and keeps the
                    // caller's value.
                    var ascii = Encoding.UTF8.GetString(RxData);
                    switch (ascii)
                    {
                        case "Internal":
                            IntExt = Sensor.Internal;
                            break;
                        case "External":
                            IntExt = Sensor.External;
                            break;
                        default: return false;
                    }
                    return true;
                }
                else
                    return false;

            }

            /// <summary>
            /// Set point for PC control mode, written as three-decimal text and accepted only on an
            /// exact echo.
            /// </summary>
            bool SetTempOn(double temp)
            {
                return WriteTemp(56, temp); // Command 56 in ASCII table "8"
            }
            bool SetTempOff(double temp)
            {
                return WriteTemp(57, temp);
            }
            /// <summary>
            /// Reads the PC control set points back from the device, keeping the caller's value on
            /// failure.
            /// </summary>
            bool GetTempOn_PC_Controll(ref double temp)
            {
                return ReadTemp(79, ref temp); // Command 79 in ASCII table "O"
            }

            bool GetTempOff_PC_Controll(ref double temp)
            {
                return ReadTemp(80, ref temp);
            }
            bool GetRel(ref bool rel)
            {
                // Clearing the cache first means a failed or unrecognized reply leaves the relay
                // recorded as off, even when rel is a different variable.
                local_Relay_State = false;
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x35; // 53

                if (Command(Buffer, ref RxData) == true)
                {
                    var ascii = Encoding.UTF8.GetString(RxData);
                    switch (ascii)
                    {
                        case "Relay ON":
                            local_Relay_State = true;
                            rel = true;
                            break;
                        case "Relay OFF":
                            local_Relay_State = false;
                            rel = false;
                            break;
                        default: return false;
                    }
                    return true;
                }
                else
                    return false;
            }
            bool SetRel(bool rel)
            {
                byte[] Buffer = new byte[2];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x41; // Command 65 in ASCII table "A"
                if (rel == true)
                    Buffer[1] = 0x31; // Command 49
                else
                    Buffer[1] = 0x30; // Command 48

                // Success requires the device to report the state that was requested; the opposite
                // state counts as failure.
                if (Command(Buffer, ref RxData) == true)
                {
                    var ascii = Encoding.UTF8.GetString(RxData);
                    switch (ascii)
                    {
                        case "Relay ON":
                            if (rel == true)
                                return true;
                            else
                                return false;
                        case "Relay OFF":
                            if (rel == false)
                                return true;
                            else
                                return false;
                        default: return false;
                    }
                }
                else
                    return false;
            }

            bool GetPortName(ref string PortName)
            {
                try
                {
                    PortName = Port.PortName;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            /// <summary>
            /// The reply text is taken as the version without any check of its content.
            /// </summary>
            bool GetFirmwareVer(ref string Ver)
            {
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x56; // Command 86 in ASCII table "V"

                if (Command(Buffer, ref RxData) == true)
                {
                    Ver = Encoding.UTF8.GetString(RxData);
                    return true;
                }
                else
                    return false;
            }
            /// <summary>
            /// The reply text becomes the device name as-is.
            /// </summary>
            bool GetID(ref string id)
            {
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x4E; // Command 78 in ASCII table "N"

                if (Command(Buffer, ref RxData) == true)
                {
                    id = Encoding.UTF8.GetString(RxData);
                    return true;
                }
                else
                    return false;
            }

            bool SetID(string id)
            {
                // The name is cut to 32 characters before encoding; a name of non-ASCII characters
                // can still take more bytes than that.
                id = id.Substring(0, Math.Min(id.Length, 32));


                byte[] IDbytes = Encoding.UTF8.GetBytes(id);

                byte[] TxData = new byte[IDbytes.Length + 3];
                byte[] RxData = new byte[1];

                TxData[0] = 0x4D; // Command 77 in ASCII table "M"
                // The byte count is sent as two ASCII digits. Example: "Lab" is 3 bytes, so the
                // packet is 0x4D, '0', '3', 'L', 'a', 'b'.
                string length = IDbytes.Length.ToString("d2");
                TxData[1] = (byte)(length[0]);
                TxData[2] = (byte)(length[1]);

                for (int i = 0; i < IDbytes.Length; i++)
                {
                    TxData[3 + i] = IDbytes[i];
                }

                if (Command(TxData, ref RxData) == true)
                {
                    // The device confirms by replying with the command byte itself.
                    if (RxData[0] != 0x4D)
                            {
                                return false;
                            }
                            return true;

                }
                else
                    return false;

            }

            bool SetPIDMode(PIDMode pm)
            {
                byte[] Buffer = new byte[2];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x4B; // 75 , 'K'
                // Sent as an ASCII digit, so DewPoint (4) goes out as 0x34. The reply must hold
                // the raw value 0x04.
                Buffer[1] = (byte)((int)pm + 0x30);

                if (Command(Buffer, ref RxData) == true)
                {
                    if (RxData[0] == (byte)pm)
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;

            }

            bool GetPIDMode(ref PIDMode pm)
            {
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];

                Buffer[0] = 0x4A; // 74 ,'J'

                if (Command(Buffer, ref RxData) == true)
                {
                    // The reply must spell one of the four names exactly; other text returns false
                    // with pm unchanged.
                    var ascii = Encoding.UTF8.GetString(RxData);
                    switch (ascii)
                    {
                        case "InternalSensor":
                            pm=PIDMode.InternalSensor;
                            break;
                        case "ExternalSensor":
                            pm=PIDMode.ExternalSensor;
                            break;
                        case "SetPoint":
                            pm=PIDMode.SetPoint;
                            break;
                        case "DewPoint":
                            pm=PIDMode.DewPoint;
                            break;
                        default: return false;
                    }
                    return true;

                }
                else
                    return false;

            }

            bool Get_DataLoger_Max_Length(ref int MaxLength)
            {
                // Read as digits under command 81; unparsable text returns false and leaves
                // MaxLength as it was.
                return ReadInteger(81, ref MaxLength);
            }

            bool Set_DataLoger_Max_Length(ref int DataLoger_Max_Length)
            {
                // Sent as digits under command 105 and checked by echo.
                return WriteInteger(105, DataLoger_Max_Length);
            }

            /// <summary>
            /// Each parameter has a read code for its getter and a separate write code for its
            /// setter. Values travel as decimal text through ReadTemp and WriteTemp.
            /// </summary>
            bool Get_Sensor_Offset_INT(ref double Sensor_Offset_INT)
            {
                return ReadTemp(82, ref Sensor_Offset_INT);
            }
            bool Set_Sensor_Offset_INT(ref double Sensor_Offset_INT)
            {
                return WriteTemp(106, Sensor_Offset_INT);
            }

            bool Get_Sensor_Offset_EXT(ref double Sensor_Offset_EXT)
            {
                return ReadTemp(84, ref Sensor_Offset_EXT);
            }
            bool Set_Sensor_Offset_EXT(ref double Sensor_Offset_EXT)
            {
                return WriteTemp(107, Sensor_Offset_EXT);
            }

            bool Get_PID_Heater_On_Time_In_Seconds(ref double PID_Heater_On_Time_In_Seconds)
            {
                return ReadTemp(85, ref PID_Heater_On_Time_In_Seconds);
            }
            bool Set_PID_Heater_On_Time_In_Seconds(ref double PID_Heater_On_Time_In_Seconds)
            {
                return WriteTemp(108, PID_Heater_On_Time_In_Seconds);
            }

            bool Get_PID_DeltaT_On_Seconds_Heating(ref double PID_DeltaT_On_Seconds_Heating)
            {
                return ReadTemp(88, ref PID_DeltaT_On_Seconds_Heating);
            }
            bool Set_PID_DeltaT_On_Seconds_Heating(ref double PID_DeltaT_On_Seconds_Heating)
            {
                return WriteTemp(109, PID_DeltaT_On_Seconds_Heating);
            }
            bool Get_PID_Histeresis(ref double value)
            {
                return ReadTemp(89, ref value);
            }
            bool Set_PID_Histeresis(ref double value)
            {
                return WriteTemp(110, value);
            }

            bool Get_PID_Heater_Inertia_Time_In_Seconds(ref double value)
            {
                return ReadTemp(90, ref value);
            }
            bool Set_PID_Heater_Inertia_Time_In_Seconds(ref double value)
            {
                return WriteTemp(111, value);
            }
            bool Get_PID_Heater_Temperature_Asceding_Time_In_Seconds(ref double value)
            {
                return ReadTemp(97, ref value);
            }
            bool Set_PID_Heater_Temperature_Asceding_Time_In_Seconds(ref double value)
            {
                return WriteTemp(112, value);
            }
            bool Get_PID_Set_Point_Temperature(ref double value)
            {
                return ReadTemp(98, ref value);
            }
            bool Set_PID_Set_Point_Temperature(ref double value)
            {
                return WriteTemp(113, value);
            }
            bool Get_PID_Set_Point_Temperature_Offset(ref double value)
            {
                return ReadTemp(99, ref value);
            }
            bool Set_PID_Set_Point_Temperature_Offset(ref double value)
            {
                return WriteTemp(114, value);
            }
            bool Get_PID_Calibration_Temperature(ref double value)
            {
                return ReadTemp(100, ref value);
            }
            bool Set_PID_Calibration_Temperature(ref double value)
            {
                return WriteTemp(115, value);
            }
            bool Get_PID_Humidity(ref double value)
            {
                return ReadTemp(101, ref value);
            }
            bool Set_PID_Humidity(ref double value)
            {
                return WriteTemp(116, value);
            }
            /// <summary>
            /// The on/off state is the only PID parameter exchanged as an integer, through
            /// ReadInteger and WriteInteger.
            /// </summary>
            bool Get_PID_State_ON_OFF(ref int value)
            {
                return ReadInteger(102, ref value);
            }
            bool Set_PID_State_ON_OFF(ref int value)
            {
                return WriteInteger(104, value);
            }
            bool Get_PID_Max_Wait_Time_For_Calibrate_In_Seconds(ref double value)
            {
                return ReadTemp(103, ref value);
            }
            bool Set_PID_Max_Wait_Time_For_Calibrate_In_Seconds(ref double value)
            {
                return WriteTemp(117, value);
            }
            /// <summary>
            /// Read temperature value
            /// </summary>
            bool ReadTemp(byte command, ref double temp)
            {
                // Sends a one-byte command and parses the reply payload as a number.
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];
                Buffer[0] = command;

                if (Command(Buffer, ref RxData) == true)
                {
                    byte decimalSeparatorByte = (byte)System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
                    for (int i = 0; i < RxData.Length; i++)
                    { 
                        if (RxData[i] == (byte)'.')
                        {
                            RxData[i] = decimalSeparatorByte;
                        }
                    }

                    string dataStr1 =Encoding.UTF8.GetString(RxData);
                    // "Err" is turned into PositiveInfinity and still reported as success, which
                    // is how sensor faults reach the properties' fallback.
                    if (dataStr1 == "Err")
                    {
                        temp = Double.PositiveInfinity;
                    }
                    else
                    {
                        try
                        {
                            // Unparsable text returns false and leaves temp as it was.
                            temp = Convert.ToDouble(dataStr1);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                    return false;
            }
            bool WriteTemp(byte command, double temp)
            {
                // Formatted with three decimals in the current culture, so 21.5 becomes "21.500"
                // or "21,500".
                string TempStr = temp.ToString("F3");
                byte[] Buffer = new byte[TempStr.Length + 2];
                byte[] RxData = new byte[1];

                Buffer[0] = command;
                // The length byte is '0' plus the length: 6 characters give 0x36, and lengths of
                // 10 or more run past '9', for example 10 gives 0x3A.
                Buffer[1] = (byte)(TempStr.Length + 0x30);
                // Coping ASCII Data
                byte decimalSeparatorByte = (byte)System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
                // The culture separator is turned back into '.' so the device always receives a
                // point.
                TempStr = ReplaceAtIndex(TempStr.IndexOf((char)decimalSeparatorByte), '.', TempStr);
                for (int i = 0; i < TempStr.Length; i++)
                {
                    Buffer[2 + i] = (byte)TempStr[i];
                }

                if (Command(Buffer, ref RxData) == true)
                {
                    int i = 0;
                    // The reply must echo the sent text. Positions beyond the reply's end raise
                    // exceptions that the empty catch swallows, so only the bytes actually
                    // returned are compared.
                    while (i < TempStr.Length)
                    {
                        try
                        {
                           
                            if (TempStr[i] != RxData[i])
                            {
                                return false;
                            }

                        }
                        catch{}

                        i++;
                    }
                    return true;
                }
                else
                    return false;
            }



            bool WriteInteger(byte command, int value)
            {
                // "F0" gives plain digits with no group separators; for example 100000 becomes
                // "100000", whose length byte is '6'.
                string TempStr = value.ToString("F0");
                byte[] Buffer = new byte[TempStr.Length + 2];
                byte[] RxData = new byte[1];

                Buffer[0] = command;
                Buffer[1] = (byte)(TempStr.Length + 0x30);
                // Coping ASCII Data
                
                for (int i = 0; i < TempStr.Length; i++)
                {
                    Buffer[2 + i] = (byte)TempStr[i];
                }

                if (Command(Buffer, ref RxData) == true)
                {
                    // Every sent digit must come back in the same position. Unlike WriteTemp, a
                    // reply shorter than the digits is not caught here.
                    for (int i = 0; i < TempStr.Length; i++)
                    {
                        
                        if (TempStr[i] != RxData[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                    return false;
            }

            bool ReadInteger(byte command, ref int value)
            {
                byte[] Buffer = new byte[1];
                byte[] RxData = new byte[1];
                Buffer[0] = command;

                if (Command(Buffer, ref RxData) == true)
                {
                    // Same decimal-point swap as ReadTemp. A reply holding a fraction then fails
                    // Convert.ToInt32 and returns false.
                    byte decimalSeparatorByte = (byte)System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
                    for (int i = 0; i < RxData.Length; i++)
                    {
                        if (RxData[i] == (byte)'.')
                        {
                            RxData[i] = decimalSeparatorByte;
                        }
                    }

                    string dataStr1 = Encoding.UTF8.GetString(RxData);
                    try
                    {
                        value = Convert.ToInt32(dataStr1);
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// index must lie within the string, or the array access throws.
            /// </summary>
            private static string ReplaceAtIndex(int index, char NewChar, string str)
            {
                char[] s = str.ToCharArray();
                s[index] = NewChar;
                return string.Join("", s);
            }

            bool Command(byte[] TxData, ref byte[] RxData)
            {
                Boolean returnValue = false;
                // A failed attempt is retried while the counter, checked before it is decremented,
                // is still above 0. That gives at most four attempts, roughly 0.8 s in all on a
                // silent port.
                Int32 repeatCounter=3;
                do
                {
                    returnValue=_Command(TxData, ref RxData);
                    if (returnValue == false)
                        if (repeatCounter-- > 0)
                        {
                        }
                        else
                            break;
                            
                    else
                        break;
                } while (true);

                return returnValue;
            }

            bool _Command(byte[] TxData, ref byte[] RxData)
            {
                // The packet is a 0x02 start byte, the payload, a 0x03 end byte and a checksum,
                // hence three bytes more than the payload.
                byte[] TxDataPacket = new byte[TxData.Length + 3];
                byte[] RxDataPacket = new byte[100];
                int i = 0;
                TxDataPacket[i++] = 0x02;
                int k = 0;
                for (; i < TxData.Length + 1; i++)
                {
                    TxDataPacket[i] = TxData[k++];
                }
                TxDataPacket[i++] = 0x03;

                // The checksum is the XOR of every byte before it. Example: payload 0x31 gives
                // 0x02^0x31^0x03 = 0x30.
                TxDataPacket[i] = xor(TxDataPacket, TxDataPacket.Length-1);

                // Stale bytes from an earlier exchange are dropped so they cannot be taken as part
                // of this reply.
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();

                //Transmit of data
                try
                {

                    int RecvBytes = 0;
                    // Port.Read blocks for up to the read timeout and throws on expiry; the catch
                    // below turns that into a failed attempt.
                    Port.Write(TxDataPacket, 0, TxDataPacket.Length);
                    int TimerCounter=0;
                   
                    // Reads in chunks of up to 15 bytes until an end byte with a checksum byte
                    // after it has arrived, or for at most 51 passes.
                    do
                    {
                        // Receive of data
                        RecvBytes += Port.Read(RxDataPacket, RecvBytes, 15);
                        // data validation
                        for (int RxDataIndex = 1; RxDataIndex < RecvBytes; RxDataIndex++)
                        {
                            // The end byte counts only when at least one more byte has arrived
                            // after it, because that byte is the checksum.
                            if (RxDataPacket[RxDataIndex] == 0x03)
                            {
                                if ((RxDataIndex + 1) < RecvBytes)
                                {
                                    TimerCounter = 50;
                                    // The reply's start byte sits at index 0, so the end byte's
                                    // index minus 1 is the payload length. Setting the counter to
                                    // 50 ends the outer loop.
                                    RecvBytes = RxDataIndex-1;
                                    break;
                                }
                            }
                                
                        }
                    } while (TimerCounter++ < 50);


                    // The checksum follows the end byte and covers the start byte, payload and end
                    // byte. Example: a reply 02 '2' '1' '.' '5' 03 cs gives a payload "21.5" of 4
                    // bytes, checked against byte 6.
                    if (RxDataPacket[RecvBytes + 2] == xor(RxDataPacket, RecvBytes + 2))
                    {
                        int o = 0;
                        // The caller's array is replaced with one sized to the payload, so the
                        // one-byte arrays callers allocate only hold the reference.
                        RxData = new byte[RecvBytes];
                        for (i = 1; i <= RecvBytes; i++)
                        {
                            RxData[o++] = RxDataPacket[i];
                        } return true;
                    }
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// XORs data[0] to data[DataLen-1]; bytes from DataLen on are excluded, which keeps the
            /// checksum slot itself out of the sum.
            /// </summary>
            private byte xor(byte[] data, int DataLen)
            {
                byte crc = data[0];
                for (int i = 1; i < DataLen; i++)
                {
                    crc = (byte)(crc ^ data[i]);
                }
                return crc;
            }
        }

        /// <summary>
        /// Unknown is returned whenever too few samples exist or the mean offset is NaN; the other
        /// three follow the sign of the mean rise.
        /// </summary>
        public enum TrendEnum
        {
            Unknown = -3,
            Constans = 0,
            Ascending = 1,
            Descending = -1
        }
        /// <summary>
        /// Values start at 1 and are sent to the device as the ASCII digit of the value, while
        /// Get_Work_Mode_From_Index maps zero-based indexes onto them.
        /// </summary>
        public enum WorkMode
        {
            Automatic = 0x01,
            PCControl = 0x02,
            PCManual = 0x03,
            PIDHeater = 0x04,
            PIDCooler = 0x05
        }

        /// <summary>
        /// Sent as an ASCII digit by SetSensor; any other value makes the list and sensor helpers
        /// fall back to internal or to infinity.
        /// </summary>
        public enum Sensor
        {
            Internal = 0x01,
            External = 0x02
        }

        /// <summary>
        /// Sent as an ASCII digit by SetPIDMode; Get_SetPoint_With_Offset picks the target source
        /// from it.
        /// </summary>
        public enum PIDMode
        {
            SetPoint = 0x01,
            InternalSensor = 0x02,
            ExternalSensor = 0x03,
            DewPoint = 0x04
        }

        /// <summary>
        /// One log sample. The temperatures include the sensor offsets current when it was taken,
        /// and the data timestamp is used to measure durations in calibration.
        /// </summary>
        public struct ThemperatureItem
        {

            public DateTime data;
            public double Temperature_Int;
            public double Temperature_Ext;
        }
        /// <summary>
        /// One relay sample with the time it was taken, appended on each tick and around relay
        /// commands.
        /// </summary>
        public struct RelayItem
        {

            public DateTime data;
            public bool Relay_State;
        }

    }
}
