/*
 * Declares getting the current application's version, in both blocking and asynchronous forms.
 */
using System;
using System.Threading.Tasks;

namespace EvroBex.Core.Tools
{
    public interface IApplicationInfoTools
    {
        Version GetCurrentApplicationVersion();
        Task<Version> GetCurrentApplicationVersionAsync();
    }
}
