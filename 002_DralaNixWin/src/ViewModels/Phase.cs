/*
 * Declares three view-model phases: Preview, Connecting and Live.
 */
namespace DralaNix.Win.ViewModels {
    public enum Phase { Preview, Connecting, Live }
}
