/*
 * Four tree stages with explicit values from zero to three, Sapling lowest and Mature highest.
 */
namespace Talvizo.Client.Presentation;

public enum TreeStage
{
    Sapling = 0,
    Young = 1,
    Older = 2,
    Mature = 3,
}
