namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>A document could not be read; the message is shown to the user.</summary>
public class ExtractionException : Exception
{
    public ExtractionException(string message, Exception? innerException) : base(message, innerException) { }
}
