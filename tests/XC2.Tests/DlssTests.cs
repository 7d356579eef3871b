/*
 * Checks that DlssDownloader.InstallFromLocalFile rejects a file without an MZ header and a 32-bit
 * PE, each with its own message, and copies nothing into the install folder.
 */
using XC2.Core;

namespace XC2.Tests;

public class DlssTests
{
    [Fact]
    public void ANonPeOrA32BitFileIsRefusedBeforeAnySignatureCheck()
    {
        var dir = TestEnvironment.NewDir("dlss");
        var install = TestEnvironment.NewDir("dlss-install");

        var text = Path.Combine(dir, "nvngx_dlss.dll");
        // Both files are padded to 5,000,000 bytes, so only their headers set them apart.
        using (var fs = File.Create(text)) { fs.Write("not a dll"u8); fs.SetLength(5_000_000); }
        var notPe = Assert.Throws<InvalidDataException>(() => DlssDownloader.InstallFromLocalFile(text, install));
        Assert.Equal("Cabeçalho PE (MZ) inválido.", notPe.Message);

        var x86 = Path.Combine(dir, "nvngx_dlss_x86.dll");
        var pe = new byte[0x86];
        "MZ"u8.CopyTo(pe);
        // The PE header offset at 0x3C points to 0x80; the machine field after the signature holds
        // 0x014C, the PE code for 32-bit x86.
        BitConverter.TryWriteBytes(pe.AsSpan(0x3C), 0x80);
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x80));
        BitConverter.TryWriteBytes(pe.AsSpan(0x84), (ushort)0x014C);
        using (var fs = File.Create(x86)) { fs.Write(pe); fs.SetLength(5_000_000); }
        var bits = Assert.Throws<InvalidDataException>(() => DlssDownloader.InstallFromLocalFile(x86, install));
        Assert.Equal("A biblioteca nvngx_dlss.dll deve ser 64-bit (x86-64).", bits.Message);

        Assert.Empty(Directory.GetFiles(install));
    }
}
