/*
 * Lets a view report its content height as a read-only value.
 */
namespace EvroBex.UI.Views;

public interface IHeightProvider
{
    public double ContentHeight { get; }
}
