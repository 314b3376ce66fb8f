/*
 * Reads the settings from positional arguments, builds a FileProcessor and runs one pass over the
 * matching files, exiting with code 1 on a bad port or any error.
 */
using System;
using System.Threading.Tasks;

namespace SCollector.Processors
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Expected order: host, port, tenant id, UDP flag, directory, file pattern, app tag.
            string serverHost = args[0];
            if (!int.TryParse(args[1], out int serverPort))
            {
                Logger.Log("Invalid server port.");
                Environment.Exit(1);
            }

            string useUDP = args[3];
            string tenantId = args[2];
            string appTag = args[6];
            string directoryPath = args[4];
            string filePattern = args[5];
            

            try
            {
                var processor = new FileProcessor(directoryPath, filePattern,
                                                  tenantId, appTag, serverHost, serverPort, useUDP);

                await processor.ProcessFilesAsync(useUDP);
            }
            catch (Exception ex)
            {
                Logger.Log("Error: " + ex.Message);
                Environment.Exit(1);
            }
        }
    }
}
