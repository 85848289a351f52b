/*
 * Entry point that passes a single AgentServiceHost instance to ServiceBase.Run, which blocks
 * while the service runs, and rethrows any exception it raises.
 */
using System;
using System.ServiceProcess;

namespace NetAdmin.Agent.AgentServiceHost
{
    static class Program
    {
        static void Main()
        {
            try
            {
                ServiceBase.Run(new ServiceBase[] { new AgentServiceHost() });
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
    }
}
