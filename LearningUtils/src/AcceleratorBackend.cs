namespace LearningUtils;

/// <summary>The compute backend llama-server runs on, as its log shows it.</summary>
public enum AcceleratorBackend { Unknown, Cpu, Cuda, Vulkan }
