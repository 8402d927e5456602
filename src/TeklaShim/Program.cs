/*
 * Runs as a separate process that serves one named pipe for the agent and exchanges
 * length-delimited protobuf messages over it. After a handshake reporting the host name, the Tekla
 * major version and a fixed list of actions, it reads ExecuteRequests one at a time, hands each to
 * TeklaShimCore, and writes back a single final ProgressUpdate carrying the result. When the pipe
 * closes or breaks, the process returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using ElnoVio.Agent.Ipc;
using Google.Protobuf;

namespace TeklaShim
{
    /// <summary>
    /// The Tekla bridge program the agent launches: serves the pipe named after --pipe, answers the
    /// bridge.proto handshake, then runs each ExecuteRequest through TeklaShimCore and answers with a
    /// final ProgressUpdate. Ends when the agent disconnects.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] Actions =
        {
            "IsConnected", "CreateBeam", "CreatePlate", "GetElements", "GetSelectedElements", "GetSelectedConnection",
            "PickPoint", "DeleteElement", "MoveElement", "GetModelInfo", "SaveModel", "InsertFoundation"
        };

        private static int Main(string[] args)
        {
            var at = Array.IndexOf(args, "--pipe");
            // A missing --pipe, or no value after it, exits with 2 before any pipe is created.
            if (at < 0 || at + 1 >= args.Length)
            {
                Console.Error.WriteLine("Usage: TeklaShim --pipe <name>");
                return 2;
            }

            // At most one server instance, so only this one agent connection is served.
            using var pipe = new NamedPipeServerStream(args[at + 1], PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
            pipe.WaitForConnection();
            var core = new TeklaShimCore();
            try
            {
                // The handshake request must come first; its contents are read and then ignored.
                HandshakeRequest.Parser.ParseDelimitedFrom(pipe);
                var response = new HandshakeResponse
                {
                    HostName = "Tekla",
                    Version = typeof(Tekla.Structures.Model.Model).Assembly.GetName().Version.Major.ToString()
                };
                response.SupportedActions.Add(Actions);
                response.WriteDelimitedTo(pipe);
                pipe.Flush();

                while (true)
                {
                    var request = ExecuteRequest.Parser.ParseDelimitedFrom(pipe);
                    // Every request gets exactly one reply, with Percent 100 and IsFinal set; no
                    // intermediate progress is sent.
                    var final = new ProgressUpdate { JobId = request.JobId, Percent = 100, IsFinal = true, FinalResult = Execute(core, request) };
                    final.Message = final.FinalResult.Success ? "Done" : final.FinalResult.ErrorMessage;
                    final.WriteDelimitedTo(pipe);
                    pipe.Flush();
                }
            }
            catch (Exception ex) when (ex is InvalidProtocolBufferException or IOException)
            {
                // The agent closed the pipe.
                return 0;
            }
        }

        private static ExecuteResponse Execute(TeklaShimCore core, ExecuteRequest request)
        {
            var watch = Stopwatch.StartNew();
            var response = new ExecuteResponse();
            try
            {
                response.ResultJson = core.Execute(request.Action, request.PayloadJson);
                response.Success = true;
            }
            catch (Exception ex)
            {
                response.ErrorMessage = ex.Message;
                // A NotSupportedException from the core maps to UNSUPPORTED_ACTION and any other
                // exception to EXECUTION_ERROR, while Success stays false.
                response.ErrorCode = ex is NotSupportedException ? "UNSUPPORTED_ACTION" : "EXECUTION_ERROR";
            }
            // The duration is filled in on success and on failure alike.
            response.DurationMs = watch.ElapsedMilliseconds;
            return response;
        }
    }
}
