/*
 * Declares thirteen stage values; Ready comes first, so it is the default.
 */
namespace IxsaVex;

public enum Stage { Ready, Queued, Running, Complete, Current, Failed, Skipped, Attention, Reboot, Interrupted, Warning, Verification, Deployment }
