using System.Windows;

namespace ModbusSimulator
{
    public partial class App : Application
    {
    }
}
