/*
 * Exercises SCSI-3 persistent reservation commands on one BlockDevice and reports each step
 * through listeners: a progress message when a step starts, then a result with a success flag and
 * text. RunReservationTest first clears any existing registrations or reservation with a separate
 * key. It then registers a test key, reserves, releases, preempts, registers the other key and
 * unregisters, reading state back after each action. The failed flag is reset before each step, so
 * later steps still run after a reported failure, while some register and read failures end the
 * run early.
 */
using System;
using System.Linq;

namespace Storage {
    using Storage2;
    
    internal class ReservationTester {
        public delegate void ProgressCallback(string p0);
        public delegate void ResultCallback(bool p0, string p1);
        /// <summary>
        /// Multicast delegates. Each needs at least one listener before RunReservationTest, because
        /// both are invoked without a null check and an empty one throws NullReferenceException.
        /// </summary>
        private ProgressCallback progress;
        private ResultCallback result;

        public void AddProgressListener(ProgressCallback callback) {
            this.progress += callback;
        }

        public void RemoveProgressListener(ProgressCallback callback) {
            this.progress -= callback;
        }

        public void AddResultListener(ResultCallback callback) {
            this.result += callback;
        }

        public void RemoveResultListener(ResultCallback callback) {
            this.result -= callback;
        }
        
        public void RunReservationTest(BlockDevice device) {
            BlockDevice.ReservationState state;
            ulong[] keys = null;
            bool failed = false;
            
            this.progress("Reading reservation state");
            try {
                state = device.ReadConsistentReservation();
            } catch (Exception ex) {
                this.result(false, "Failed to read reservation state: " + ex.Message);
                return;
            }
            // Reported after the first read succeeds, before anything on the device changes.
            this.result(true, "Success");

            // Cleanup runs only when the read shows registered keys, a nonzero reservation key or
            // a nonzero reservation type; otherwise the run goes straight to the test key.
            if ((state.RegisteredKeys != null && state.RegisteredKeys.Any()) || state.ReservationKey != 0 || state.ReservationType != 0) {
                ulong cleanupKey = 0x0123456789ABCDEF;
                this.progress("Registering 0x" + cleanupKey.ToString("X16") + " with ignore existing to clean up existing keys/reservation");
            
                try {
                    // Same call as the register-and-ignore step later on; a failure here ends the
                    // run.
                    device.RegisterKey(cleanupKey, false, false);
                } catch (Exception ex) {
                    this.result(false, "Failed to register with device: " + ex.Message);
                    return;
                }
                this.result(true, "Registered");

                failed = false;
                this.progress("Verifying that registration key has been set");
                try {
                    keys = device.ReadKeys();
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to read registration keys after registering for clear: " + ex.Message);
                }
                if (!failed) {
                    if (keys == null || !keys.Contains(cleanupKey)) {
                        failed = true;
                        this.result(false, "Registration succeeded, but key is not present");
                    }
                }
                if (!failed)
                    this.result(true, "Verified");

                failed = false;
                this.progress("Sending clear command");
                try {
                    // Clear is sent with the cleanup key even if the verification above failed.
                    device.ClearKeys(cleanupKey);
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to clear reservation: " + ex.Message);
                }
                if (!failed) {
                    try {
                        state = device.ReadConsistentReservation();
                    } catch (Exception ex) {
                        failed = true;
                        this.result(false, "Failed to read reservation state after clearing reservations: " + ex.Message);
                    }
                    if (!failed) {
                        // The checks are ordered, so only the first matching message is reported:
                        // all three still set, then a nonzero type alone, then lingering keys.
                        if (state.ReservationType != 0 && state.ReservationKey != 0 && state.RegisteredKeys != null && state.RegisteredKeys.Any()) {
                            failed = true;
                            this.result(false, "Clear successful, but reservation is still set");
                        } else if (state.ReservationType != 0) {
                            failed = true;
                            this.result(false, "Clear successful, but reservation type is not zero");
                        } else if (state.RegisteredKeys != null && state.RegisteredKeys.Any()) {
                            failed = true;
                            this.result(false, "Clear successful, but registration keys linger");
                        }
                    }
                }
                if (!failed)
                    this.result(true, "Cleared");
            }
            
            failed = false;
            ulong testKey = 0xFEDCBA9876543210;
            this.progress("Performing SCSI-3 register action with key: 0x" + testKey.ToString("X16"));
            try {
                // Registers the test key; a failure here, like a failure reading keys just after,
                // ends the run.
                device.RegisterKey(testKey, true, false);
            } catch (Exception ex) {
                this.result(false, "Failed to register with device: " + ex.Message);
                return;
            }
            this.result(true, "Registered");

            failed = false;
            this.progress("Verifying that registration key has been added");
            try {
                keys = device.ReadKeys();
            } catch (Exception ex) {
                failed = true;
                this.result(false, "Failed to read reservation state: " + ex.Message);
                return;
            }
            if (keys == null || !keys.Contains(testKey)) {
                failed = true;
                this.result(false, "Registration succeeded, but key is not present");
            }
            if (!failed)
                this.result(true, "Verified");
            
            failed = false;
            this.progress("Performing SCSI-3 reserve action with key: 0x" + testKey.ToString("X"));
            try {
                // Reservation type 5 is passed here and compared by value below; this check reads
                // with ReadReservation, not ReadConsistentReservation.
                device.ReserveKey(testKey, 5);
            } catch (Exception ex) {
                failed = true;
                this.result(false, "Failed to set reservation: " + ex.Message);
            }
            if (!failed)
                this.result(true, "Reserved");

            if (!failed) {
                this.progress("Verifying reservation state");
                try {
                    state = device.ReadReservation();
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to read reservation state: " + ex.Message);
                    return;
                }
                if (!failed) {
                    if (state.ReservationType != 5 || state.ReservationKey != testKey) {
                        failed = true;
                        this.result(false, "Reserve succeeded, but disk does not report expected reservation state");
                    }
                }
                if (!failed)
                    this.result(true, "Verified");
            }
            
            failed = false;
            this.progress("Performing SCSI-3 release action with key: 0x" + testKey.ToString("X"));
            try {
                // Release passes the same type 5; afterwards the type must be 0 and the test key
                // must still be registered.
                device.ReleaseKey(testKey, 5);
            } catch (Exception ex) {
                failed = true;
                this.result(false, "Failed to release reservation: " + ex.Message);
            }
            
            if (!failed) {
                this.result(true, "Released");

                this.progress("Verifying reservation state");
                try {
                    state = device.ReadConsistentReservation();
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to read reservation state: " + ex.Message);
                    return;
                }
                if (!failed) {
                    if (state.ReservationType != 0) {
                        failed = true;
                        this.result(false, "Release succeeded, but disk does not report expected reservation state");
                    } else if (state.RegisteredKeys == null || !state.RegisteredKeys.Contains(testKey)) {
                        failed = true;
                        this.result(false, "Release succeeded, but registration key is now missing");
                    }
                    
                }

                if (!failed)
                    this.result(true, "Verified");
            }

            failed = false;
            this.progress("Performing SCSI-3 preempt action with key: 0x" + testKey.ToString("X"));
            try {
                // Preempts the test key with itself using type 6; the check then expects both
                // reservation type and key to be 0.
                device.PreemptKey(testKey, testKey, 6);
            } catch (Exception ex) {
                failed = true;
                this.result(false, "Failed to preempt reservation: " + ex.Message);
            }

            if (!failed) {
                this.result(true, "Preempted");

                this.progress("Verifying reservation state");
                try {
                    state = device.ReadReservation();
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to read reservation state: " + ex.Message);
                    return;
                }
                if (!failed) {
                    if (state.ReservationType != 0 || state.ReservationKey != 0) {
                        failed = true;
                        this.result(false, "Preempt succeeded, but disk does not report expected reservation state");
                    }
                }
            }
                
            // Sits outside the preempt block, but failed stays set when the preempt call threw, so
            // Verified is only reported after a passing check.
            if (!failed)
                this.result(true, "Verified");

            failed = false;
            // Same value as cleanupKey. The X16 format above pads it to "0123456789ABCDEF", while
            // "X" here gives "123456789ABCDEF".
            ulong ignoreKey = 0x0123456789ABCDEF;
            this.progress("Performing SCSI-3 register and ignore action with key: 0x" + ignoreKey.ToString("X"));
            try {
                device.RegisterKey(ignoreKey, false, false);
            } catch (Exception ex) {
                failed = true;
                this.result(false, "Register and ignore action failed: " + ex.Message);
            }

            if (!failed) {
                try {
                    state = device.ReadConsistentReservation();
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to read reservation state: " + ex.Message);
                    return;
                }
            }
            if (!failed) {
                if (state.RegisteredKeys == null || !state.RegisteredKeys.Contains(ignoreKey)) {
                    failed = true;
                    this.result(false, "Registration succeeded, but key is not present");
                }
                // The test key must be absent at this point; this check runs only after ignoreKey
                // was found.
                if (!failed && state.RegisteredKeys.Contains(testKey)) {
                    failed = true;
                    this.result(false, "Prior registration key was not removed by device");
                }
            }
            if (!failed)
                this.result(true, "Registered");
            
            failed = false;
            this.progress("Performing SCSI-3 unregister action");
            try {
                device.UnregisterKey(ignoreKey);
            } catch (Exception ex) {
                failed = true;
                this.result(false, "Failed to unregister with device: " + ex.Message);
            }
            if (!failed) {
                this.result(true, "Unregistered");

                this.progress("Verifying reservation state");
                try {
                    keys = device.ReadKeys();
                } catch (Exception ex) {
                    failed = true;
                    this.result(false, "Failed to read reservation state: " + ex.Message);
                    return;
                }
                if (!failed) {
                    // A null key list counts as success here, unlike the earlier checks, where
                    // null means the key is missing.
                    if (keys != null && keys.Contains(ignoreKey)) {
                        failed = true;
                        this.result(false, "Unregister succeeded, but registration key is still present");
                    }
                }
                if (!failed)
                    this.result(true, "Verified");
            }
        }
    }
}
