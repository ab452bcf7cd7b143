// Part of the xsp4 stand-in (see build.sh): retargets the legacy TLS type references of Debian's xsp4.exe (xsp 4.2)
// from Mono.Security (which lost them in Mono 6, mono/mono#18500) to XspTlsStub.dll.
using System;
using System.Linq;
using Mono.Cecil;

class PatchXsp
{
    static int Main(string[] args)
    {
        string src = args[0], dst = args[1];
        var asm = AssemblyDefinition.ReadAssembly(src);
        var mod = asm.MainModule;
        var stub = new AssemblyNameReference("XspTlsStub", new Version(0, 0, 0, 0));
        mod.AssemblyReferences.Add(stub);
        int n = 0;
        foreach (var tr in mod.GetTypeReferences().ToList())
        {
            if (tr.Namespace == "Mono.Security.Protocol.Tls" && tr.Scope.Name == "Mono.Security")
            {
                tr.Scope = stub; n++;
            }
        }
        // can't re-sign with the Mono key: drop the strong name
        asm.Name.PublicKey = new byte[0];
        asm.Name.HasPublicKey = false;
        mod.Attributes &= ~ModuleAttributes.StrongNameSigned;
        asm.Write(dst);
        Console.WriteLine("retargeted " + n + " type refs -> " + dst);
        return 0;
    }
}
