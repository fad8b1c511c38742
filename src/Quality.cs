using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace MideTro {
    /// <summary>
    /// Record equality compares Label and Url, so identical entries match.
    /// </summary>
    public sealed record Quality(string Label, string Url);
}
