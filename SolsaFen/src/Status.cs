/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace SolsaFen
{
    public class Status
    {
        public Status()
        {
        }
    }
}
