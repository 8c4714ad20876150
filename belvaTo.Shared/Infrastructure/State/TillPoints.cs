namespace belvaTo.Shared.Infrastructure.State;

/// <summary>The names tills go by: a register number such as "REG-02" reads "Till 2".</summary>
public static class TillPoints
{
    public static string Name(string? registerNumber)
    {
        if (string.IsNullOrWhiteSpace(registerNumber)) return "Till";
        var digits = new string(registerNumber.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return int.TryParse(digits, out var n) ? $"Till {n}" : registerNumber;
    }
}
