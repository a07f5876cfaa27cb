using System;
using System.Collections.Generic;

namespace RepMetier
{
    /// <summary>
    /// Modes imposés aux colonnes d'une ligne : ForceAll fixe celui de toutes, Force celui des colonnes nommées.
    /// </summary>
    public class Comportement
    {
        private readonly Dictionary<string, TypeRW> _Modes = new Dictionary<string, TypeRW>(StringComparer.OrdinalIgnoreCase);
        private TypeRW? _Tous;

        public void Force(TypeRW Mode, params string[] Colonnes)
        {
            foreach (string c in Colonnes)
                _Modes[c] = Mode;
        }

        public void ForceAll(TypeRW Mode)
        {
            _Tous = Mode;
            _Modes.Clear();
        }

        /// <summary>Mode imposé à la colonne, null sans mode imposé.</summary>
        internal TypeRW? Mode(string Colonne)
        {
            TypeRW m;
            if (_Modes.TryGetValue(Colonne, out m))
                return m;
            return _Tous;
        }

        internal bool JamaisEcrite(string Colonne)
        {
            TypeRW? m = Mode(Colonne);
            return m != null && ModesAcces.EstLecture(m.Value);
        }

        internal bool ToujoursEcrite(string Colonne)
        {
            TypeRW? m = Mode(Colonne);
            return m != null && ModesAcces.EstEcritureForcee(m.Value);
        }
    }
}
