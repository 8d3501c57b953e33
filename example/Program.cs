/*
 * Command-line driver: resets the chip, programs the file into EEPROM or boots it into RAM on the
 * named port; any exception's message is printed with exit code 1.
 */
using System;
using PropellerBooter;

if (args.Length < 2) {
    Console.WriteLine("usage: Example PORT FILE [--eeprom] | PORT --reset; ports:");
    foreach (string port in Booter.GetPortNames()) Console.WriteLine(port);
    return 0;
}
try {
    Booter booter = new Booter(args[0]);
    if (args[1] == "--reset")
        booter.ResetPropeller();
    else if (args.Length > 2 && args[2] == "--eeprom")
        booter.Reprogram(args[1]);
    else
        booter.Boot(args[1]);
    Console.WriteLine("done");
    return 0;
} catch (Exception e) {
    Console.WriteLine(e.Message);
    return 1;
}
