/*
 * Enums for dialog choices, call states, and transfer target kinds and modes.
 */
namespace Softphone;

public enum Choice
{
    Cancel,
    Alternative,
    Confirm,
}

public enum PhoneState
{
    Idle,
    Calling,
    Incoming,
    InCall,
}

public enum TransferKind
{
    Extension,
    Contact,
}

public enum TransferMode
{
    Direct,
    Consult,
}
