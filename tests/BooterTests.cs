/*
 * Runs Booter against a Propeller stub on a pseudo-terminal, checking RAM boot, EEPROM programming
 * and checksum rejection. Each test starts its own stub, serving on a background thread.
 */
using System;
using System.IO;
using System.Threading;
using PropellerBooter;
using PropellerBooter.Stubs;
using Xunit;

public class BooterTests {
    private static Propeller StartChip() {
        Propeller chip = new Propeller();
        new Thread(chip.Serve) { IsBackground = true }.Start();
        return chip;
    }

    ///<summary>An image whose checksum byte (offset 5) makes its bytes add up to 0x14 plus the given error.</summary>
    private static byte[] Image(int length, int error) {
        byte[] image = new byte[length];
        for (int i = 0; i < length; i++) image[i] = (byte)(i * 37 + 11);
        image[5] = 0;
        foreach (byte b in image) error -= b;
        // Byte 5 absorbs the difference, so the bytes sum to 0x14 plus error modulo 256; an error
        // of 1 gives 0x15, which the stub rejects.
        image[5] = (byte)(0x14 + error);
        return image;
    }

    [Fact]
    public void BootFromFileLoadsRam() {
        Propeller chip = StartChip();
        byte[] image = Image(6, 0);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, image);
        new Booter(chip.PortName).Boot(path);
        File.Delete(path);
        Assert.Equal(1u, chip.Command);
        // The stub stores whole longs, so the 6-byte file comes back as 8 bytes with two zeros,
        // leaving the sum unchanged.
        Array.Resize(ref image, 8);
        Assert.Equal(image, chip.Ram);
    }

    [Fact]
    public void ReprogramFromStreamWritesEeprom() {
        Propeller chip = StartChip();
        byte[] image = Image(16, 0);
        new Booter(chip.PortName).Reprogram(new MemoryStream(image));
        Assert.Equal(3u, chip.Command);
        Assert.Equal(image, chip.Eeprom);
    }

    [Fact]
    public void BootWithBadChecksumFails() {
        Propeller chip = StartChip();
        ApplicationException e = Assert.Throws<ApplicationException>(() => new Booter(chip.PortName).Boot(new MemoryStream(Image(16, 1))));
        Assert.Equal("RAM Checksum failed!", e.Message);
        // The stub sets Ram only after a good checksum.
        Assert.Null(chip.Ram);
    }
}
