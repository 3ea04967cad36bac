using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace CalteMex
{
    /// <summary>
    /// Prints strings as a 4 x 20 grid of coloured labels, 80 cells per page. Print state lives on
    /// the instance, so one instance serves one document at a time.
    /// </summary>
    public class LabelPrinter
    {
        // --- Variables de configuration ---
        private List<string> _donnees;
        private int _indexActuel;   // Index dans la liste de données
        /// <summary>
        /// Only the first page skips grid cells below this index, so a partly used sheet can be
        /// finished. A value of 80 or more leaves the first page blank.
        /// </summary>
        private int _indexDepart;   // Index visuel dans la grille (0 à 79)
        private List<Color> _couleurFond;
        private List<Color> _couleurTexte;

        /// <summary>
        /// Resets the position so each new document starts at the first item. Both colour lists are
        /// indexed per printed label on a page and restart at 0 on every page, so they need as many
        /// entries as labels on the fullest page, up to 80.
        /// </summary>
        public PrintDocument SetupDocument(
            List<string> listeContenus,
            int indexDepart,
            List<Color> fond,
            List<Color> texte)
        {
            _donnees = listeContenus;      // Mapping interne
            _indexDepart = indexDepart;
            _couleurFond = fond;
            _couleurTexte = texte;

            _indexActuel = 0;              // Toujours commencer au début du tableau de données
            _estPremierePage = true;

            PrintDocument doc = new PrintDocument();
            doc.PrintPage += new PrintPageEventHandler(doc_PrintPage);
            return doc;
        }

        /// <summary>
        /// The data index advances only for drawn cells, so skipped cells consume no data. An empty
        /// list draws nothing and still yields one blank page.
        /// </summary>
        private void doc_PrintPage(object sender, PrintPageEventArgs e)
        {
            // --- GEOMETRIE ---
            float margeHaut = 9.0f;
            float margeLeft = 5.0f;
            float margeTop = 4.0f;

            // The cell pitch is 205 across and 50 down, so column 3 starts at x = 645 and row 19
            // at y = 1000.
            float labelWidth = 175f;
            float labelHeight = 50f;
            float gapX = 30f;
            float startX = 30f;
            float startY = 50f;

            int colonnes = 4;
            int lignes = 20;

            using (Font police = new Font("Arial", 6, FontStyle.Bold))
            {
                // Compteur de position dans la grille
                int positionVisuelle = 0;

                // On boucle tant qu'il y a des données ET qu'on n'a pas fini la grille
                for (int i = 0; i < (colonnes * lignes) && _indexActuel < _donnees.Count; i++)
                {
                    // --- GESTION DU DÉCALAGE (Premier feuillet) ---
                    if (_estPremierePage && i < _indexDepart)
                    {
                        // On saute l'étape de dessin, mais 'i' continue d'augmenter.
                        continue;
                    }

                    // --- PRÉPARATION DU DESSIN ---
                    using (Brush texte = new SolidBrush(this._couleurTexte[positionVisuelle]))
                    {
                        using (Brush fond = new SolidBrush(this._couleurFond[positionVisuelle]))
                        {
                            positionVisuelle++; // Prochaine couleur pour l'étiquette suivante

                            // Calcul position grille
                            int col = i % colonnes;
                            int row = i / colonnes;
                            float x = startX + (col * (labelWidth + gapX));
                            float y = startY + (row * labelHeight);

                            RectangleF cadre = new RectangleF(x, y, labelWidth, labelHeight);

                            // Dessiner Fond
                            e.Graphics.FillRectangle(fond, cadre);

                            // --- LOGIQUE DE TEXTE ---
                            // On remplace les sauts de ligne Windows (\r\n) par des sauts de ligne Unix (\n) si besoin
                            // puis on split sur \n
                            string[] lignesTexte = _donnees[_indexActuel].Replace("\r\n", "\n").Split('\n');

                            // Lines start 4 below the cell top and sit 9 apart. The first line
                            // whose font height would pass the cell bottom is dropped, along with
                            // every line after it.
                            float textY = y + margeTop;

                            // On écrit ligne par ligne
                            foreach (string ligne in lignesTexte)
                            {
                                // Arrêt de sécurité (si le texte est trop long pour la case)
                                if (textY + police.Height > y + labelHeight) break;

                                e.Graphics.DrawString(ligne, police, texte, x + margeLeft, textY);
                                textY += margeHaut; // On descend pour la ligne suivante
                            }

                            // On avance d'une étiquette dans les données SEULEMENT si on a imprimé
                            _indexActuel++;
                        }
                    }
                }

                // Désactiver le drapeau de première page
                _estPremierePage = false;

                // Gestion du multipage
                e.HasMorePages = (_indexActuel < _donnees.Count);
            }
        }
        private bool _estPremierePage = true;
    }
}
