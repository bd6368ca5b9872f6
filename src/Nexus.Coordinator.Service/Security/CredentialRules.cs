namespace Nexus.Coordinator.Service.Security;

public static class PasswordRules
{
    public const int MinimumLength = 12;
    public const int MaximumLength = 128;

    /// <summary>
    /// Returns the message for a password that breaks a rule, or null when it is acceptable.
    /// </summary>
    public static string? Validate(string? password)
    {
        if (string.IsNullOrWhiteSpace(password))
            return "A password is required.";
        if (password.Length < MinimumLength)
            return $"The password must be at least {MinimumLength} characters.";
        return password.Length > MaximumLength ? $"The password must be {MaximumLength} characters or fewer." : null;
    }
}

public static class UsernameRules
{
    public const int MinimumLength = 3;
    public const int MaximumLength = 64;

    /// <summary>
    /// Trims and lower-cases a username; letters, digits, '.', '_' and '-' only, starting with a
    /// letter or digit. Throws InvalidOperationException with the message for the user.
    /// </summary>
    public static string Normalize(string? username)
    {
        var value = (username ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length < MinimumLength || value.Length > MaximumLength)
            throw new InvalidOperationException($"The username must be {MinimumLength} to {MaximumLength} characters.");
        if (!char.IsAsciiLetterOrDigit(value[0]) || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '_' or '-')))
            throw new InvalidOperationException("The username may only use letters, digits, '.', '_' and '-', and must start with a letter or digit.");
        return value;
    }
}
