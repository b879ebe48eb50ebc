/*
 * Declares one constant limit, a title length of 250.
 */
namespace PrilaVia 
{
    internal class Limitations
    {
        public const int TITLELENGTH = 250;
    }
}
