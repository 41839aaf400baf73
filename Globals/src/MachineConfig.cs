using System;

namespace Synopsis.Globals
{
    /// <summary>
    /// the config for a whole machine
    /// </summary>
    [Serializable]    
    public class MachineConfig
    {
        /// <summary>
        /// Stays null until assigned, so readers must allow for a missing serial.
        /// </summary>
        public string osSerial = null;
    }
}
