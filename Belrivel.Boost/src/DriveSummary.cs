/*
 * Holds one drive's sizes and removable flag, and derives used bytes and the fraction in use.
 */
using Belrivel.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using static Belrivel.Boost.Ui;

namespace Belrivel.Boost
{
    internal sealed record DriveSummary(string Name, string Label, long Total, long Free, bool Removable)
    {
        /// <summary>
        /// Clamped at zero, so a Free above Total never gives negative usage.
        /// </summary>
        public long Used => Math.Max(0, Total - Free);
        /// <summary>
        /// A zero Total gives 0 rather than dividing by zero; Total 100 with Free 25 gives 0.75.
        /// </summary>
        public double Fraction => Total > 0 ? Used / (double)Total : 0;
    }
}
