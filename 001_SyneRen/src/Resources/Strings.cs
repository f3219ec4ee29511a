// Stand-in for the hidden string table Resources.Strings: the program's own texts are not in this repository.
// Each member returns its own name; only members whose callers need a machine-readable value
// (colour, encoding, pattern, format, DICOM code string, dialog filter) return a neutral value of that kind.

namespace Resources
{
    internal static class Strings
    {
        public static string lkn() => ""; // Imaging/MainViewModel.cs: InstanceNumber (IS) return key; App/Dialogs/DicomExporter.cs: GetSingleValueOrDefault default tested for Length == 0
        public static string lqx() => nameof(lqx);
        public static string lwj() => nameof(lwj);
        public static string lwk() => nameof(lwk);
        public static string lxm() => nameof(lxm);
        public static string ndn() => nameof(ndn);
        public static string nws() => nameof(nws);
        public static string nwt() => nameof(nwt);
        public static string nwu() => nameof(nwu);
        public static string nwv() => nameof(nwv);
        public static string nww() => nameof(nww);
        public static string nwx() => nameof(nwx);
        public static string nwy() => nameof(nwy);
        public static string nwz() => nameof(nwz);
        public static string nyc() => nameof(nyc);
        public static string obh() => nameof(obh);
        public static string obi() => nameof(obi);
        public static string ooy() => "PT"; // App/Core/PresentationStateBuilder.cs: compared with Modality (CS); ClientSettings.cs modality filter code
        public static string oye() => nameof(oye);
        public static string oyf() => nameof(oyf);
        public static string oyz() => "YES"; // App/Dialogs/DicomExporter.cs: PatientIdentityRemoved (CS), compared with BurnedInAnnotation
        public static string oza() => "US"; // App/Core/PresentationStateBuilder.cs: RescaleType (LO), unspecified; also a modality code in DicomExporter.cs/ClientSettings.cs
        public static string ozb() => nameof(ozb);
        public static string ozc() => nameof(ozc);
        public static string ozd() => nameof(ozd);
        public static string oze() => nameof(oze);
        public static string ozf() => nameof(ozf);
        public static string ozg() => nameof(ozg);
        public static string ozh() => nameof(ozh);
        public static string ozi() => nameof(ozi);
        public static string ozj() => "0"; // App/Dialogs/DicomExporter.cs: number format of anonymous patient ids
        public static string ozk() => nameof(ozk);
        public static string ozl() => nameof(ozl);
        public static string ozm() => nameof(ozm);
        public static string ozn() => nameof(ozn);
        public static string ozo() => nameof(ozo);
        public static string ozp() => nameof(ozp);
        public static string pan() => nameof(pan);
        public static string pao() => nameof(pao);
        public static string pap() => nameof(pap);
        public static string paq() => nameof(paq);
        public static string pas() => nameof(pas);
        public static string pwm() => nameof(pwm);
        public static string pwn() => nameof(pwn);
        public static string qdd() => nameof(qdd);
        public static string qil() => "PR"; // App/Core/PresentationStateBuilder.cs: Modality (CS) of a presentation state
        public static string qjj() => nameof(qjj);
        public static string qkl() => "2.25."; // Imaging/MainViewModel.cs: UID root the hashed number is appended to (UI)
        public static string qld() => nameof(qld);
        public static string qle() => nameof(qle);
        public static string qlf() => nameof(qlf);
        public static string qlg() => nameof(qlg);
        public static string qlh() => nameof(qlh);
        public static string qos() => nameof(qos);
        public static string qqi() => nameof(qqi);
        public static string qqj() => nameof(qqj);
        public static string qqk() => nameof(qqk);
        public static string qql() => nameof(qql);
        public static string qqm() => nameof(qqm);
        public static string qqn() => nameof(qqn);
        public static string qqo() => nameof(qqo);
        public static string qqp() => nameof(qqp);
        public static string rkc() => "explorer.exe"; // SyneRen/ReportWindow.5.xaml.cs: Process.Start program that opens a folder
        public static string shp() => nameof(shp);
        public static string shq() => nameof(shq);
        public static string shr() => nameof(shr);
        public static string shs() => nameof(shs);
        public static string sht() => nameof(sht);
        public static string shu() => nameof(shu);
        public static string shv() => nameof(shv);
        public static string shw() => nameof(shw);
        public static string shx() => nameof(shx);
        public static string sia() => nameof(sia);
        public static string sib() => nameof(sib);
        public static string sic() => nameof(sic);
        public static string sid() => nameof(sid);
        public static string Sidecar_TokenSuffix() => nameof(Sidecar_TokenSuffix);
        public static string sie() => nameof(sie);
        public static string sif() => nameof(sif);
        public static string sig() => nameof(sig);
        public static string sih() => nameof(sih);
        public static string sii() => nameof(sii);
        public static string sij() => nameof(sij);
        public static string sik() => nameof(sik);
        public static string sil() => nameof(sil);
        public static string sim() => nameof(sim);
        public static string sin() => nameof(sin);
        public static string sio() => nameof(sio);
        public static string sip() => nameof(sip);
        public static string siq() => nameof(siq);
        public static string sir() => nameof(sir);
        public static string sis() => nameof(sis);
        public static string sit() => nameof(sit);
        public static string soz() => "IMAGE"; // Imaging/MainViewModel.cs: QueryRetrieveLevel (CS)
        public static string syx() => nameof(syx);
        public static string syy() => nameof(syy);
        public static string syz() => nameof(syz);
        public static string sza() => nameof(sza);
        public static string Unknown() => nameof(Unknown);
    }
}
