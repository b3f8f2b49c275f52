/*
 * Derives a short machine code by hashing the machine name, user domain name and registry machine
 * GUID, then formatting part of the hash.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Wellalia.Licensing;

public static class WellaliaMachineCode
{
    public static string Current()
    {
        var raw = string.Join(
            "|",
            Environment.MachineName,
            Environment.UserDomainName,
            GetMachineGuid());
        
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        
        // Keeps the first 24 of the 64 hex characters and joins six groups of four with dashes.
        return string.Join("-", Convert.ToHexString(hash)[..24]
            .Chunk(4)
            .Select(chunk => new string(chunk)));
    }
    
    private static string GetMachineGuid()
    {
        // Off Windows, or on a registry failure, the GUID part is "unknown".
        if (!OperatingSystem.IsWindows())
        {
            return "unknown";
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
