using static SpiderLibrary.Utilities.Threading;
using System;
using System.IO.Ports;
using System.ComponentModel;

namespace SpiderLibrary
{
    /// <summary>
    /// Driver for the two-detector instrument. Setter methods only post a command; the background
    /// worker sends it and decodes incoming header and sample packets.
    /// </summary>
    public class SpiderClass
    {
        #region Instruction opcodes
        private const byte SET_DECIMATION_RATE = 0x10;
        private const byte SET_GAIN_SI = 0x11;
        private const byte SET_GAIN_INGAAS = 0x12;
        private const byte SET_GAIN_PBSE = 0x13;
        private const byte SET_BIAS_PBSE = 0x14;
        private const byte SET_DIR_GPIO = 0x15;
        private const byte SET_STATUS_GPIO = 0x16;
        private const byte READ_STATUS = 0x17;
        private const byte SET_ADC_DIGFILTER = 0x18;
        private const byte SET_ADC_POWERMODE = 0x19;
        private const byte START_ONESHOT = 0x20;
        private const byte START_CONTINUOUS = 0x21;
        private const byte STOP_CONTINUOUS = 0x22;
        private const byte INC_GAIN_SI = 0x30;
        private const byte INC_GAIN_INGAAS = 0x31;
        private const byte DEC_GAIN_SI = 0x33;
        private const byte DEC_GAIN_INGAAS = 0x34;
        private const byte SET_TRIGGER_FCN = 0x80;
        private const byte TRIGGER_OUT_MODE = 0x40;
        #endregion

        #region Internal Constants
        private const int MAX_LENGTH = 256;    // samples per channel in burst/standalone mode
        /// <summary>
        /// Example: 256 samples × 2 channels × 3 bytes = 1536 bytes per data packet.
        /// </summary>
        private const int PACKET_SIZE_STANDALONE = MAX_LENGTH * 6;    // 1536, data packet size = 3bytes/sample * MAX_LENGTH * 2channels
        private const int HEADER_STANDALONE = 4;                   // 4, header packet size = 4 bytes
        #endregion
        #region Internal Properties
        private string COMPort { get; set; }
        #endregion

        #region Private variables
        int[] sampling_rate_combo = new int[] { 500, 1000, 2500, 5000, 10000, 16000, 32000, 64000, 80000, 100000, 120000 };
        double[] gain_kOhm = new double[] { 1.58, 4.59, 14.4, 44.8, 142, 446, 1.42, 4.44 };
        double[] analog_bw_Hz = new double[] { 56e3, 55e3, 54e3, 53e3, 52e3, 49e3, 39e3, 29e3 };
        double eq_bw = 0;
        double digital_bw_Hz = 0;

        /// <summary>
        /// The old values start at 255, which no masked value can equal, so the first header always
        /// raises the GPIO and gain events.
        /// </summary>
        byte GPIOstatusOld = 255, GPIOstatus = 0;
        byte GainSi = 0, GainSiOld = 255;
        byte GainInGaAs = 0, GainInGaAsOld = 255;
        #endregion

        #region BGW vars and constructors
        private bool isActivePrivate = false;
        private SerialPort port;
        private readonly BackgroundWorker bgWorker;
        // variables for FetchData
        private byte _bgwFetchData_Command = 0;
        private int _bgwFetchData_Data = 0;
        // Guards the command slot, so a command and its data are posted and taken together.
        private readonly object _bgwFetchData_Lock = new object();

        public SpiderClass()
        {
            bgWorker = new BackgroundWorker();
            bgWorker.WorkerSupportsCancellation = true;
            bgWorker.DoWork += bgWorker_DoWork;
        }
        #endregion

        #region Public Properties
        public bool IsActive
        {
            get { return isActivePrivate; }

            private set
            {
                if (value != isActivePrivate)
                {
                    isActivePrivate = value;
                    OnSerialStatusChanged();
                }
            }
        }

        public string Version
        {
            get { return "Spider_26102021"; }
        }
        #endregion

        #region Events
        public event EventHandler<SerialPacketReceivedEventArgs> SerialPacketReceived;
        public event EventHandler<GainChangedEventArgs> GainInGaAsChanged;
        public event EventHandler<GainChangedEventArgs> GainSiChanged;
        public event EventHandler<GPIOChangedEventArgs> GPIOStatusChanged;
        public event EventHandler<SerialErrorEventArgs> SerialError;
        public event EventHandler SerialStatusChanged;


        #endregion

        #region Public Methods
        public enum SerialErrors
        {
            TransmissionError,
            InvalidData,
            TimeOut,
        }

        /// <summary>
        /// Returns false while a worker is running, stopping or connected. The port is opened on
        /// the worker thread, so a true result does not mean the port opened; watch
        /// SerialStatusChanged, SerialError and IsActive.
        /// </summary>
        public bool OpenConnection(string comPort)
        {
            COMPort = comPort;
            if (bgWorker.IsBusy || bgWorker.CancellationPending || IsActive)
                return false;

            try
            {
                bgWorker.RunWorkerAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only asks the worker to stop. The port is closed later on the worker thread, and
        /// IsActive then turns false.
        /// </summary>
        public bool CloseConnection()
        {
            try
            {
                bgWorker.CancelAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets sampling rate by index of 'sampling_rate_combo' array from 0 to 10 (lowest to highest)
        /// </summary>
        public bool SetSamplingRate(int sampling_rate_index)
        {
            if (sampling_rate_index >= 0 & sampling_rate_index <= 10)
            {
                // The device takes a decimation factor, not a rate. Example: 500 Hz gives 24000000
                // / 500 = 48000, and 120000 Hz gives 200.
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = sampling2decimation(sampling_rate_combo[sampling_rate_index]);
                    _bgwFetchData_Command = SET_DECIMATION_RATE;
                }
                return true;
            }
            return false;
        }

        public bool OneShot()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = START_ONESHOT;
            }
            return true;
        }
        public bool StartContinuous()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = START_CONTINUOUS;
            }
            return true;
        }
        public bool StopContinuous()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = STOP_CONTINUOUS;
            }
            return true;
        }


        public bool ReadStatus()
        {
            // Resetting the old values to 0xFF makes the next header raise every change event,
            // even if nothing changed.
            GPIOstatusOld = 0xFF;
            GainSiOld = 0xFF;
            GainInGaAsOld = 0xFF;
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = READ_STATUS;
            }
            return true;
        }
        
        public bool SetGainInGaAs(int index)
        {
            if (index < 8)
            {
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = index;
                    _bgwFetchData_Command = SET_GAIN_INGAAS;
                }
                return true;
            }
            else
                return false;
        }
        public bool TriggerOutMode(int index)
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = index;
                _bgwFetchData_Command = TRIGGER_OUT_MODE;
            }
            return true;
        }
        public bool SetGainSi(int index)
        {
            if (index < 8)
            {
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = index;
                    _bgwFetchData_Command = SET_GAIN_SI;
                }
                return true;
            }
            else
                return false;
        }
        public bool IncGainSi()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = INC_GAIN_SI;
            }
            return true;
        }
        public bool IncGainInGaAs()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = INC_GAIN_INGAAS;
            }
            return true;
        }

        public bool DecGainSi()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = DEC_GAIN_SI;
            }
            return true;
        }
        public bool DecGainInGaAs()
        {
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = 0;
                _bgwFetchData_Command = DEC_GAIN_INGAAS;
            }
            return true;
        }
        /// <summary>
        /// Creates instruction to user when to trigger the ADCs capture in ONESHOT mode. In repetitive mode this will trigger an acquisition on a specific sample number irrespective of sampling rate when enable='1'
        /// </summary>
        /// <param name="enable">1 enable trigger; 0 disable trigger</param>
        /// <param name="rise_Nfall">1 rising edge (low to high); 0 falling edge (high to low)</param>
        /// <param name="gpio">options: 1,2,3 which GPIO port: 1,2 or 3</param>
        /// <param name="function">0 Delay trig; 1 RepatetiveTrig</param>
        /// <param name="data">16 bits: if Delay trig: exact sample when to trigger ADCs (sampling rate dependent); if RepetitiveTrig: number of samples after which trigger again (every)</param>
        public bool SetTriggerFunction(byte enable, byte rise_Nfall, byte gpio, byte function, int data)
        {
            // gpio is a byte, so an input of 0 wraps to 255 and is rejected by the gpio > 2 check.
            gpio--;
            if(enable > 1)
                return false;

            if(rise_Nfall > 1)
                return false;

            if(gpio > 2)
                return false;

            if(data > 0xFFFF)
                return false;

            // The 24-bit payload puts the function in bits 16 and up and the 16-bit sample count
            // below it.
            lock (_bgwFetchData_Lock)
            {
                _bgwFetchData_Data = (function << 16) +  data;
                // Enable, edge and pin are packed into the opcode itself. Example: enabled, rising
                // edge, GPIO 2 gives 0x80 + 0x40 + 0x20 + 1 = 0xE1.
                _bgwFetchData_Command = (byte)(SET_TRIGGER_FCN + (enable << 6) + (rise_Nfall << 5) + gpio);
            }

            return true;
        }

        /// <summary>
        /// Set direction of GPIO port as input(0) or output(1)
        /// </summary>
        /// <param name="gpio">1,2,3 which GPIO port: 1,2 or 3</param>
        /// <param name="direction">0 for input; 1 for output</param>
        public bool SetDirectionGPIO(byte gpio, byte direction)
        {
            gpio--;
            if (gpio < 3 & direction < 2)
            {
                // The port index goes in bits 8 and up and the direction in bit 0. Example: GPIO 3
                // as output gives 0x201.
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = direction | (gpio << 8);
                    _bgwFetchData_Command = SET_DIR_GPIO;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Change pin status as high(1) or low(0)
        /// </summary>
        /// <param name="gpio">1,2,3 which GPIO port: 1,2 or 3</param>
        /// <param name="status">0 for low; 1 for high</param>
        public bool SetStatusGPIO(byte gpio, byte status)
        {
            gpio--;
            if (gpio < 3 & status < 2)
            {
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = status | (gpio << 8);
                    _bgwFetchData_Command = SET_STATUS_GPIO;
                }
                return true;
            }
                return false;
        }
        /// <summary>
        /// Setting Filter for ADC: 0 wide filter; 1 narrow filter (fasted ADC)
        /// </summary>
        /// <param name="data">0 wide filter; 1 narrow filter</param>
        public bool SetAdcDigFilter(int data)
        {

            if (data >= 0 & data < 2)
            {
                // Index 0 sends 0x00 and index 1 sends 0xAA as the filter payload.
                byte[] wide_narrow = {0x00, 0xAA};
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = wide_narrow[data];
                    _bgwFetchData_Command = SET_ADC_DIGFILTER;
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Setting ADC Power Mode: 0 normal; 1 high speed (little higher power consumption)
        /// </summary>
        /// <param name="data">0 normal; 1 high speed </param>
        public bool SetAdcPowerMode(int data) // 0 normal power mode / 1 high speed mode
        {

            if (data < 2)
            {
                lock (_bgwFetchData_Lock)
                {
                    _bgwFetchData_Data = data;
                    _bgwFetchData_Command = SET_ADC_POWERMODE;
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Computes Equivalent Noise BW in [kHz]
        /// </summary>
        /// <param name="gain_index">values accept: 0-7</param>
        /// <param name="SR_index">values accept: 0 (lowest 500Hz)  - 10 (highest 120kHz)</param>
        /// <param name="filter_index">
        /// 0 wiide filter
        /// 1 narrow filter
        /// </param>
        public double ComputeEqBW(int gain_index, int SR_index, int filter_index)
        {
            // Gain and rate indices out of range fall back to 0 instead of failing.
            if (gain_index < 0 | gain_index > 7)
                gain_index = 0;
            if (SR_index < 0 | SR_index > 10)
                SR_index = 0;

            if (filter_index == 0)
            {
                digital_bw_Hz = sampling_rate_combo[SR_index] * 0.433;
            }
            else
            {
                digital_bw_Hz = sampling_rate_combo[SR_index] * 0.2617;
            }

            if (analog_bw_Hz[gain_index] < digital_bw_Hz)
                eq_bw = Math.Round(0.001 * analog_bw_Hz[gain_index], 2, MidpointRounding.ToEven);  // in kHz
            else
                eq_bw = Math.Round(0.001 * digital_bw_Hz, 2, MidpointRounding.ToEven);  // in kHz

            return eq_bw;    // in kHz
        }
        #endregion

        /// <summary>
        /// The frame is 4 bytes: the opcode, then the low 24 bits of the data, most significant
        /// byte first. Higher bits are dropped.
        /// </summary>
        private void send_command_serial(byte command, int command_data_24bit)
        {
            byte[] command_all = new byte[4];
            command_all[0] = command;
            command_all[1] = (byte)(command_data_24bit >> 16);
            command_all[2] = (byte)(command_data_24bit >> 8);
            command_all[3] = (byte)(command_data_24bit);
            if (port.IsOpen)
                port.Write(command_all, 0, 4);
        }

        /// <summary>
        /// The worker owns the port for its whole life. It opens the port, polls for headers, sends
        /// at most one pending command per pass, and closes the port when cancelled or when the
        /// port closes.
        /// </summary>
        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] buffer = new byte[PACKET_SIZE_STANDALONE * 8];
            byte[] header_buffer = new byte[HEADER_STANDALONE];
            double[] si_data = new double[MAX_LENGTH];
            double[] ingaas_data = new double[MAX_LENGTH];
            port = new SerialPort(COMPort);

            try
            {
                port.Open();
            }
            catch (Exception)
            {
                OnSerialError(SerialErrors.TransmissionError);
            }
            // If Open failed, SerialError is raised, IsActive stays false and the loop below never runs.
            IsActive = port.IsOpen;

            while (!bgWorker.CancellationPending && port.IsOpen)
            {
                try
                {
                    int n = port.BytesToRead;

                    if (n >= HEADER_STANDALONE)
                    {
                        // A header is 0xF1 0xF1, then a status byte, then a gain byte.
                        port.Read(header_buffer, 0, HEADER_STANDALONE);  //to test if first read is the header packet

                        if (header_buffer[0] == 0xF1 & header_buffer[1] == 0xF1)  //if first byte is the header
                        {
                            // The 0x77 mask keeps pin levels in bits 0–2 and directions in bits
                            // 4–6, and drops the packet-ready flag in bit 7.
                            GPIOstatus = (byte)(header_buffer[2] & 0x77);
                            if (GPIOstatus != GPIOstatusOld)
                            {
                                OnGPIOStatusChanged(GPIOstatus);
                                GPIOstatusOld = GPIOstatus;
                            }

                            GainSi = (byte)(header_buffer[3] & 0x07);
                            if (GainSi != GainSiOld)
                            {
                                OnGainSiChanged(GainSi);
                                GainSiOld = GainSi;
                            }


                            // The Si gain is in the low 3 bits and the InGaAs gain in bits 4–6.
                            GainInGaAs = (byte)((header_buffer[3] >> 0x04) & 0x07);
                            if (GainInGaAs != GainInGaAsOld)
                            {
                                OnGainInGaAsChanged(GainInGaAs);
                                GainInGaAsOld = GainInGaAs;
                            }

                            if (header_buffer[2] > 0x7F)   // if MSbit of status byte = '1' then data packet ready to be received
                            {
                                // This busy-waits until the whole 1536-byte packet is buffered, so
                                // a single Read returns it complete. Cancelling the worker ends the
                                // wait and closes the port.
                                n = 0;
                                while (n < PACKET_SIZE_STANDALONE && !bgWorker.CancellationPending)
                                    n = port.BytesToRead;
                                if (n < PACKET_SIZE_STANDALONE)
                                    break;

                                port.Read(buffer, 0, PACKET_SIZE_STANDALONE);

                                for (int i = 0; i < MAX_LENGTH; i++)
                                {
                                    // Each 3-byte big-endian sample is shifted into the top of an
                                    // int and shifted back arithmetically, which sign-extends 24
                                    // bits. The scale is 2^-20 V per count. Example: FF FF FF
                                    // gives -1, which is -9.765625e-07 V.
                                    si_data[i] = (((buffer[6 * i + 0] << 24) | (buffer[6 * i + 1] << 16) | (buffer[6 * i + 2] << 8)) >> 8) * 9.765625e-07;  // volts

                                    ingaas_data[i] = (((buffer[6 * i + 3] << 24) | (buffer[6 * i + 4] << 16) | (buffer[6 * i + 5] << 8)) >> 8) * 9.765625e-07;   // volts 
                                }
                                // The same two arrays are refilled for every packet, so handlers
                                // that keep the data must copy it.
                                OnSerialPacketReceived(si_data, ingaas_data, GPIOstatus, GainSi, GainInGaAs);   // Sending packet to events                               
                            }
                        }
                        else
                            port.DiscardInBuffer();   // If header is not the first bytes then discards all data in buffer

                    }

                    // The command is sent after packet handling, so it waits for any sample packet
                    // in progress.
                    // The slot is taken before sending, so a command posted meanwhile waits for the
                    // next pass.
                    byte command;
                    int command_data;
                    lock (_bgwFetchData_Lock)
                    {
                        command = _bgwFetchData_Command;
                        command_data = _bgwFetchData_Data;
                        _bgwFetchData_Command = 0;
                    }
                    if (command > 0)
                        send_command_serial(command, command_data);

                }
                catch (System.IO.IOException)
                {
                    OnSerialError(SerialErrors.TransmissionError);
                }
            }

            try
            {
                port.Close();
            }
            catch (Exception)
            {

            }

            IsActive = false;

        }

        private int sampling2decimation(int sampling_rate)
        {
            // The rate is clamped to 1..120000 so the division below never divides by zero.
            if (sampling_rate > 120000)
                sampling_rate = 120000;
            else if (sampling_rate < 1)
                sampling_rate = 1;

            int oscRate = 24000000;

            int decimation = oscRate / sampling_rate;
            return decimation;
        }

        protected void OnSerialPacketReceived(double[] voltage_Si_array, double[] voltage_InGaAs_array, byte status_gpio, byte gain_si, byte gain_ingaas)
        {
            SafeInvoke(SerialPacketReceived, this, new SerialPacketReceivedEventArgs(voltage_InGaAs_array, voltage_Si_array, status_gpio, gain_si, gain_ingaas));
        }

        protected void OnGainInGaAsChanged(byte data)
        {
            SafeInvoke(GainInGaAsChanged, this, new GainChangedEventArgs(data));
        }
        protected void OnGainSiChanged(byte data)
        {
            SafeInvoke(GainSiChanged, this, new GainChangedEventArgs(data));
        }
        protected void OnGPIOStatusChanged(byte data)
        {
            SafeInvoke(GPIOStatusChanged, this, new GPIOChangedEventArgs(data));
        }
        protected void OnSerialError(SerialErrors error)
        {
            SafeInvoke(SerialError, this, new SerialErrorEventArgs(error));
        }
        protected void OnSerialStatusChanged()
        {
            SafeInvoke(SerialStatusChanged, this);
        }
    }
}
