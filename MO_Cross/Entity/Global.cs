/*
 * Holds one process-wide User, starting as a fresh instance, which any code can read or replace.
 */
using MO_Cross.Registration;

namespace MO_Cross.Entity;

public static class Global
{
    private static User _user = new User();

    public static User User
    {
        get => _user;
        set => _user = value;
    }
}
