/*
 * Names four mobile transfer states; an unset value reads as Idle.
 */
using System.Net.Http;

namespace RazvojnaMapa.Desktop.Online;

public enum MobileTransferStatus { Idle, Working, Ready, Error }
