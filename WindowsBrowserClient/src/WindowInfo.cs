/*
 * Holds two public integer fields, x and y, both zero by default.
 */
namespace velrito.winclient.WindowsBrowserClient
{
    public class WindowInfo
    {
        public int x = 0;
        public int y = 0;
    }
}
