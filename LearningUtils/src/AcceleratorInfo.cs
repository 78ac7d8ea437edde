using System.Management;
using System.Text.RegularExpressions;

namespace LearningUtils;

public static class AcceleratorInfo
{
    /// <summary>
    /// Returns an empty list when WMI fails. Blank names are skipped and the rest trimmed;
    /// duplicates are kept, so two identical cards appear twice.
    /// </summary>
    public static IReadOnlyList<string> SystemGpus()
    {
        var names = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            // The collection and each object hold COM references, released here and not at
            // finalization.
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                using var item = obj;
                var name = item["Name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name.Trim());
            }
        }
        catch
        {
            // WMI unavailable — not an error, just no device hints.
        }

        return names;
    }

    /// <summary>
    /// Zero offloaded layers means the model stayed on the CPU. Otherwise the
    /// backend is read from the device entries in the log, Vulkan before CUDA;
    /// a log with layer counts or a CPU entry but no GPU device counts as CPU.
    /// </summary>
    public static AcceleratorBackend ActiveBackend(string deviceLog)
    {
        // Checked before any device entry because a log can still list GPU devices when zero
        // layers were offloaded, e.g. "offloaded 0/33 layers".
        var offload = Regex.Match(deviceLog, @"offloaded\s+(\d+)\s*/\s*\d+\s+layers");
        if (offload.Success && int.TryParse(offload.Groups[1].Value, out var offloaded) && offloaded == 0)
            return AcceleratorBackend.Cpu;

        // Vulkan is tested first, so a log naming both Vulkan and CUDA reports Vulkan.
        if (Regex.IsMatch(deviceLog, @"\bVulkan\d*\s*:", RegexOptions.IgnoreCase)
            || deviceLog.Contains("ggml_vulkan", StringComparison.OrdinalIgnoreCase))
            return AcceleratorBackend.Vulkan;

        if (Regex.IsMatch(deviceLog, @"\bCUDA\d*\s*:", RegexOptions.IgnoreCase)
            || deviceLog.Contains("ggml_cuda", StringComparison.OrdinalIgnoreCase))
            return AcceleratorBackend.Cuda;

        // The pattern only accepts cuda or vulkan, so any match that isn't cuda is Vulkan.
        var requestedDevice = Regex.Match(deviceLog, @"using device\s+(cuda|vulkan)", RegexOptions.IgnoreCase);
        if (requestedDevice.Success)
        {
            return requestedDevice.Groups[1].Value.Equals("cuda", StringComparison.OrdinalIgnoreCase)
                ? AcceleratorBackend.Cuda
                : AcceleratorBackend.Vulkan;
        }

        if (Regex.IsMatch(deviceLog, @"\bCPU\s*:", RegexOptions.IgnoreCase) || offload.Success)
            return AcceleratorBackend.Cpu;

        return AcceleratorBackend.Unknown;
    }

    public static string? ActiveDeviceName(string deviceLog)
    {
        // Named backend, e.g. "Vulkan0: NVIDIA GeForce RTX 5060 Ti (12227 MiB, ...) |". The word
        // boundary keeps it from matching inside the "ggml_vulkan:" prefix read below.
        var named = Regex.Match(deviceLog, @"\b(?:Vulkan|CUDA|SYCL|Metal)\d*\s*:\s*([^(\n]+?)\s*\(", RegexOptions.IgnoreCase);
        if (named.Success)
            return named.Groups[1].Value.Trim();

        // Explicit device pick, e.g. "using device CUDA0 (NVIDIA GeForce ...)".
        var requested = Regex.Match(deviceLog, @"using device\s+\w+\s*\(([^)]+)\)");
        if (requested.Success)
            return requested.Groups[1].Value.Trim();

        // Stops at the first comma, so "Device 0: Name, compute capability 8.9" yields "Name".
        var enumerated = Regex.Match(deviceLog, @"Device\s+\d+:\s*([^,\n]+)");
        if (enumerated.Success)
            return enumerated.Groups[1].Value.Trim();

        var assigned = Regex.Match(deviceLog, @"ggml_vulkan:\s*\d+\s*=\s*([^|(\n]+)");
        if (assigned.Success)
            return assigned.Groups[1].Value.Trim();

        return null;
    }

    public static string Summary(string deviceLog, string? preferredDevice = null)
    {
        var backend = ActiveBackend(deviceLog);
        // A caller-supplied device name replaces only the name. The backend is still read from the
        // log.
        var device = !string.IsNullOrEmpty(preferredDevice)
            ? preferredDevice
            : ActiveDeviceName(deviceLog);

        return backend switch
        {
            AcceleratorBackend.Cuda => $"NVIDIA CUDA — {device ?? "GPU"}",
            AcceleratorBackend.Vulkan => $"Vulkan — {device ?? "GPU"}",
            AcceleratorBackend.Cpu => "CPU (no GPU offload)",
            _ => "Pending — load a model to detect"
        };
    }
}
