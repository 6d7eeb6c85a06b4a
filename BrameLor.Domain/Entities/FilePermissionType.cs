/*
 * Four numbered file permission levels; Move, Admin and Administer are aliases that reuse existing
 * values.
 */
namespace BrameLor.Domain.Entities
{
    public enum FilePermissionType
    {
        Read = 1,
        Write = 2,
        Delete = 3,
        FullAccess = 4,
        Move = Write,
        Admin = FullAccess,
        Administer = FullAccess
    }
}
