/*
 * Windows service host: start runs legacy migration, then Guardian on a background task; stop
 * cancels it, waits up to 15 seconds, disposes it and closes user interfaces.
 */
using System.ServiceProcess;
namespace Bridenia.Vpn;
sealed class GuardianService:ServiceBase{
 Task? worker;readonly CancellationTokenSource shutdown=new();Guardian? guardian;
 public GuardianService(){ServiceName=Wire.ServiceName;CanStop=true;AutoLog=true;}
 protected override void OnStart(string[]? args){
  RequestAdditionalTime(TimeSpan.FromSeconds(90));
  LegacyMigration.Run();
  guardian=new Guardian();worker=Task.Run(()=>guardian.Run(shutdown.Token));
 }
 protected override void OnStop(){shutdown.Cancel();worker?.Wait(TimeSpan.FromSeconds(15));guardian?.Dispose();UninstallCleanup.CloseUserInterfaces();}
}
