/*
 * A delegate that takes a float t and returns a Wisp, or null.
 */
namespace Talvizo.Client.Presentation;

public delegate Wisp? WispAt(float t);
