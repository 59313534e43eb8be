/*
 * Plain data holder pairing a 64-bit numeric identifier with a name.
 */
namespace PharmaApi.Controllers
{
    public class DP
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
