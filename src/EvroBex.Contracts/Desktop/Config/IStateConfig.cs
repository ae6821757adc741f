/*
 * Three read-write state values: the last user name, an IgnoreVersionUpTo version and a state
 * model object.
 */
using System;

using EvroBex.Contracts.Desktop.Models;

namespace EvroBex.Contracts.Desktop.Config
{
    public interface IStateConfig
    {
        string LastUser { get; set; }

        Version IgnoreVersionUpTo { get; set; }

        SplashtopState SplashtopState { get; set; }
    }
}
