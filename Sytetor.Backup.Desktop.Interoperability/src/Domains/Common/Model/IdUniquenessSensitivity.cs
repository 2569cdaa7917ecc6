/*
 * Sensitivity levels as powers of ten, from 1 (Max) to 100000000 (VeryLow).
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

public enum IdUniquenessSensitivity
{
    Max = 1,
    VeryHigh = 100,
    High = 10000,
    Medium = 100000,
    Low = 1000000,
    VeryLow = 100000000
}
