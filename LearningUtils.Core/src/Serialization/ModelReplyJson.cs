namespace LearningUtils.Core.Serialization;

/// <summary>Reads the JSON a model was asked for out of its reply.</summary>
public static class ModelReplyJson
{
    /// <summary>
    /// The outermost value from <paramref name="open"/> to <paramref name="close"/>, so code fences or
    /// a preamble around it do no harm; null when there is none or it does not parse.
    /// </summary>
    public static T? Read<T>(string reply, char open, char close) where T : class
    {
        int start = reply.IndexOf(open), end = reply.LastIndexOf(close);
        return start >= 0 && end > start ? AppJson.TryDeserialize<T>(reply[start..(end + 1)]) : null;
    }
}
