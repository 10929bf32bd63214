/*
 * Generic event delegate that types the sender as TSender instead of object.
 */
using System;

public delegate void SenderEventHandler2<TSender>(TSender sender, EventArgs e);
