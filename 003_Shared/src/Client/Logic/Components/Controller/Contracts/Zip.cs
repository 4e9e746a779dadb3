/*
 * Compression choice, None or DEF; None, being first, is the default.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public enum Zip
{
    None,
    DEF
}
