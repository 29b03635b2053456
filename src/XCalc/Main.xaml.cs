/*
 * Defines a non-partial Window subclass whose constructor does no setup beyond the base Window's.
 */
using System.Windows;

namespace XCalc
{
    public class Main : Window
    {
        /// <summary>
        /// 建構函式
        /// </summary>
        public Main()
        {
        }
    }
}
