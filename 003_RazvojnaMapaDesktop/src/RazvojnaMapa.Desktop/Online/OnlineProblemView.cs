using System.Net.Http;
using RazvojnaMapa.Infrastructure.Online;

namespace RazvojnaMapa.Desktop.Online;

public enum MobileTransferStatus { Idle, Working, Ready, Error }
