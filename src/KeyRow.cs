/*
 * Groups one row's key chip, action picker and delete button.
 */
using System;
using QuickCapture;

class KeyRow {
  public KeyChip Chip;
  public ActPick Pick;
  public Btn Del;
}
static partial class KeyHook {
  public static IntPtr TestTarget;
}
