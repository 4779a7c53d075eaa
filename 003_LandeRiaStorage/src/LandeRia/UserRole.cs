namespace LandeRia;

/// <summary>Stored by name; the Users table allows only these two.</summary>
public enum UserRole
{
    User,
    Admin,
}
