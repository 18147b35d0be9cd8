/*
 * Username and hash pair that is saved and later cleared on logout.
 */
namespace LantaTec
{
    public class authInfo
    {
        public string username { get; set; }
        public string hash { get; set; }
    }

    
}
