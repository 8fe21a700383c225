using System;
using System.Threading.Tasks;
static class ManualUpdateFlow{
// A self-update closes the window, so checkSelf comes last, whatever the check gave.
public static async Task Run(Func<Task<bool>>check,Func<bool>available,Func<Task<bool>>install,Func<Task<bool>>checkSelf){if(await check()&&available())await install();await checkSelf();}
}
