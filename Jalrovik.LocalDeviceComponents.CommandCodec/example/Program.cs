using System;
using System.IO;
using Jalrovik.LocalDeviceComponents.CommandCodec.Operators;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Example
{
    /// <summary>
    /// Example: CodecExample &lt;operator&gt; &lt;index&gt; &lt;reply file&gt; prints the operator's command
    /// and the value it decodes from the device's reply.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            Type type = typeof(BaseOperator).Assembly.GetType(typeof(BaseOperator).Namespace + "." + args[0], true);
            BaseOperator op = (BaseOperator)Activator.CreateInstance(type, true);
            Console.WriteLine("Command: " + op.GetCommand(null));
            Console.WriteLine("Value: " + op.GetValue(File.ReadAllText(args[2]), int.Parse(args[1])));
        }
    }
}
