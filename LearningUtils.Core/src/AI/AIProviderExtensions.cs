namespace LearningUtils.Core.AI;

public static class AIProviderExtensions
{
    /// <summary>Starts the model when needed; throws a message for the user when it cannot be made ready.</summary>
    public static async Task RequireReadyAsync(this IAIProvider provider, CancellationToken ct = default)
    {
        if (!await provider.EnsureReadyAsync(ct))
            throw new InvalidOperationException("The local AI model is not ready. Choose a chat model in Settings → Manage models.");
    }
}
