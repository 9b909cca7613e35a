/*
 * Exception carrying a SCSI status byte and sense data, with a message built from those values
 * unless the caller supplies one. Known status and sense key values map to names, and others to
 * two-digit hex such as "key 0x0B".
 */
using System;

namespace Storage {
    using Storage2;
    
    public class ScsiException : Exception {
        public byte StatusByte;
        public byte SenseKey;
        public byte AdditionalSenseCode;
        public byte AdditionalSenseQualifier;
        
        public static string StatusName(byte status) {
            switch (status) {
                case 0x00: return "GOOD";
                case 0x02: return "CHECK CONDITION";
                case 0x08: return "BUSY";
                case 0x18: return "RESERVATION CONFLICT";
                case 0x28: return "TASK SET FULL";
                case 0x30: return "ACA ACTIVE";
                case 0x40: return "TASK ABORTED";
            }
            
            return string.Format("0x{0:X2}", status);
        }
        
        public static string SenseKeyName(byte senseKey) {
            switch (senseKey) {
                case 0x00: return "NO SENSE";
                case 0x01: return "RECOVERED ERROR";
                case 0x02: return "NOT READY";
                case 0x03: return "MEDIUM ERROR";
                case 0x04: return "HARDWARE ERROR";
                case 0x05: return "ILLEGAL REQUEST";
                case 0x06: return "UNIT ATTENTION";
                case 0x07: return "DATA PROTECT";
                case 0x08: return "BLANK CHECK";
            }
            
            return string.Format("key 0x{0:X2}", senseKey);
        }
        
        /// <summary>
        /// Only CHECK CONDITION (2) includes sense details: Describe(2, 5, 0x24, 0) gives
        /// "Operation failed with CHECK CONDITION, ILLEGAL REQUEST, ASC 0x24, ASCQ 0x00".
        /// Describe(0x18, 0, 0, 0) gives "Operation failed with status RESERVATION CONFLICT" and
        /// ignores the sense bytes.
        /// </summary>
        public static string Describe(byte status, byte senseKey, byte asc, byte ascq) {
            if (status == 2)
                return string.Format("Operation failed with CHECK CONDITION, {0}, ASC 0x{1:X2}, ASCQ 0x{2:X2}", SenseKeyName(senseKey), asc, ascq);

            return string.Format("Operation failed with status {0}", StatusName(status));
        }
        
        public ScsiException(byte status, byte senseKey = 0, byte asc = 0, byte ascq = 0): base(Describe(status, senseKey, asc, ascq)) {
            this.StatusByte = status;
            this.SenseKey = senseKey;
            this.AdditionalSenseCode = asc;
            this.AdditionalSenseQualifier = ascq;
        }
        
        /// <summary>
        /// Uses the given message as is, while still storing the status and sense fields for
        /// callers that inspect them.
        /// </summary>
        public ScsiException(string message, byte status, byte senseKey = 0, byte asc = 0, byte ascq = 0): base(message) {
            this.StatusByte = status;
            this.SenseKey = senseKey;
            this.AdditionalSenseCode = asc;
            this.AdditionalSenseQualifier = ascq;
        }
    }
}
