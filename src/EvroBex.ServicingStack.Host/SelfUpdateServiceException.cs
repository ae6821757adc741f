/*
 * Signals a failed self-update step; the updater's retry loop catches it.
 */
using System;

namespace EvroBex.ServicingStack.Host
{
  public class SelfUpdateServiceException : Exception
  {
    public SelfUpdateServiceException(string message)
      : base(message)
    {
    }
  }
}
