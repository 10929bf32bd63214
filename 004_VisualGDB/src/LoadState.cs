/*
 * Four-state load status, from Idle through Loading to Ready, or Faulted.
 */
using VisualGDBExtensibility;

public enum LoadState { Idle, Loading, Ready, Faulted }
