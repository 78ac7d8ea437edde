namespace LearningUtils.Core.AI;

public static class ChatResponseSanitizer
{
    public static string Clean(string raw) => throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
    public static bool HasVisibleText(string? text) => throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
}
