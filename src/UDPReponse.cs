/*
 * Fields describing one device found by a UDP reply.
 */
namespace LantaTec
{
    public class UDPReponse
    {
        public string ip_address;
        public string mac;
        public string nome;
        public bool isRouter;

    }
}
