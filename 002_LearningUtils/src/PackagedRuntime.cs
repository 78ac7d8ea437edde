namespace LearningUtils;

public static class PackagedRuntime
{
    public static bool IsPackaged => throw new NotImplementedException("WPF app builds: shell, start-up, settings, models, onboarding");
}
