/*
 * A stored ISDS user with the box it owns; Password is kept as given.
 */
namespace DBoxMan.Core.Entities
{
    public class DBoxUser
    {
        public DataBox DBox { get; set; }
        public string FullName { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
