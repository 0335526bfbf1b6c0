/*
 * Pairs an executable with its argument list and hands both back through internal getters. The
 * list is kept as the very reference passed in, so later changes by the caller show through
 * GetCommandsList.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BGRendererMax.WSServer;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace BGRendererMax.Models
{
    [Serializable]
    class ExecutionArgs
    {
        private string _executable;

        private List<string> _commandList;

        public ExecutionArgs(string executable, List<string> commandList)
        {
            _executable = executable;
            _commandList = commandList;
        }

        internal List<string> GetCommandsList()
        {
            return _commandList;
        }

        internal string GetExecutable()
        {
            return _executable;
        }
    }
}
