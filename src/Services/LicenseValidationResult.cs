/*
 * Carries a license check's outcome: validity, display message, lifetime flag, expiry and machine
 * ID.
 */
using System;
using System.Management;
using System.Security.Cryptography;

namespace GalneTia.Setup.Services
{
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public bool IsLifetime { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string MachineId { get; set; }
    }
}
