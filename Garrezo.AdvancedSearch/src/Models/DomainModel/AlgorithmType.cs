/*
 * Lists the signal kinds a channel can carry, each tagged with a display name and a short code.
 * Values are set explicitly and leave gaps (10, 13, 15, 17, 18, 22, 23, 25, 27), so casting an
 * arbitrary integer can give a value with no named member, and Enum.IsDefined tells the two cases
 * apart.
 */
namespace Garrezo.AdvancedSearch.Models.DomainModel

{
    using System.ComponentModel.DataAnnotations;

    public enum AlgorithmType
    {
        /// <summary>
        /// Invalid is -1 rather than 0, so default(AlgorithmType) and any zero-initialised field
        /// read as Dis, not Invalid.
        /// </summary>
        [Display(Name = "Invalid", ShortName = "INVALID")]
        Invalid = -1,

        /*
         * Analog parameters (Acquisition)
         */
        [Display(Name = "DISABLE", ShortName = "DIS")]
        Dis = 0,

        [Display(Name = "Blood Pressure", ShortName = "BP")]
        Bp = 1, // NOT_CALCULATED

        [Display(Name = "Left Ventricular Pressure", ShortName = "LVP")]
        Lvp = 2, // NOT_CALCULATED

        [Display(Name = "Systemic Blood Flow", ShortName = "SBF")]
        Sbf = 3, // NOT_CALCULATED

        [Display(Name = "Cystometry", ShortName = "CYS")]
        Cys = 4, // NOT_CALCULATED

        /// <summary>
        /// Thirteen members share the Display Name "cycle" (Sl, Wt, EcgRo, Com, Raw, Pcrp, Map, Pt,
        /// Ibp, Wbp, Ibps, Smt, Pvof), so only ShortName tells them apart, and a lookup keyed on
        /// Name would collide.
        /// </summary>
        [Display(Name = "cycle", ShortName = "SL")]
        Sl = 5, // NOT_CALCULATED

        [Display(Name = "cycle", ShortName = "WT")]
        Wt = 6, // NOT_CALCULATED

        [Display(Name = "Electrocardiogram", ShortName = "ECG")]
        Ecg = 7, // NOT_CALCULATED

        [Display(Name = "Coronary Blood Flow", ShortName = "CBF")]
        Cbf = 8, // NOT_CALCULATED

        [Display(Name = "cycle", ShortName = "ECGRO")]
        EcgRo = 9,

        [Display(Name = "cycle", ShortName = "COM")]
        Com = 11,

        [Display(Name = "cycle", ShortName = "RAW")]
        Raw = 12,

        [Display(Name = "Pulmonary Airflow", ShortName = "PAF")]
        Paf = 14,

        [Display(Name = "cycle", ShortName = "PCRP")]
        Pcrp = 16, // RESPPRESS
        /*
         * Calculated parameters
         */
        [Display(Name = "cycle", ShortName = "MAP")]
        Map = 19,

        [Display(Name = "cycle", ShortName = "PT")]
        Pt = 20,

        [Display(Name = "Pulmonary Compliance & Resistance", ShortName = "PCR")]
        Pcr = 21,

        [Display(Name = "Electromyogram", ShortName = "EMG")]
        Emg = 24, // Electromyogram

        [Display(Name = "cycle", ShortName = "IBP")]
        Ibp = 26,

        [Display(Name = "cycle", ShortName = "WBP")]
        Wbp = 28,

        [Display(Name = "cycle", ShortName = "IBPS")]
        Ibps = 29,

        [Display(Name = "cycle", ShortName = "SMT")]
        Smt = 30,

        [Display(Name = "Cardiac Volume", ShortName = "CVOL")]
        Cvol = 31, // LVV

        [Display(Name = "Temperature", ShortName = "TEMP")]
        Temp = 32,

        [Display(Name = "Activity", ShortName = "ACT")]
        Act = 33, //NOT_CALCULATED

        [Display(Name = "Barometric Pressure", ShortName = "BARO")]
        Baro = 34, // NOT_CALCULATED

        [Display(Name = "Blood Pressure Respiration", ShortName = "BPR")]
        Bpr = 35,

        [Display(Name = "Pulmonary Volume", ShortName = "PVO")]
        Pvo = 36,

        [Display(Name = "cycle", ShortName = "PVOF")]
        Pvof = 37,

        [Display(Name = "Diaphragmatic EMG", ShortName = "DEMG")]
        DEmg = 38,

        [Display(Name = "Glucose", ShortName = "GLU")]
        Glu = 39, // GLUCOSE

        /// <summary>
        /// Marker = 40 is the highest value, so the defined range runs from -1 to 40.
        /// </summary>
        [Display(Name = "Marker", ShortName = "MARK")]
        Marker = 40, // carries the templates (DataTag.Template)
    }
}
