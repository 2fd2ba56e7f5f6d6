/*
 * A plain data holder for one user account: id, login name, password hash and role.
 */
namespace RenviRio.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string Role { get; set; }
    }
}
