/* Page texts, French and English; app.js reads them through window.I18N. */
window.I18N = {
  fr: {
    title: "Rapport de diagnostic", score: "Score", previous: "Rapport précédent", noReport: "Aucun rapport pour l'instant.",
    findings: "Constats", noFindings: "Aucun problème détecté.", action: "Que faire", measured: "Mesuré", threshold: "Seuil",
    source: "Source", fix: "Corriger", fixing: "Correction…", fixed: "Corrigé", uninstall: "Désinstaller", pdf: "PDF",
    theme: "Thème", components: "Composants", sections: "Détails", reinstall: "Une réinstallation propre de Windows est conseillée.",
    machine: "PC", date: "Date", profile: "Analyse", history: "Historique",
    severity: { critical: "Critique", warning: "Attention", info: "Info" },
    categories: { hardware: "Matériel", storage: "Stockage", system: "Système", security: "Sécurité", stability: "Stabilité",
                  performance: "Performances", network: "Réseau", software: "Logiciels" },
    sec: { os: "Windows", cpu: "Processeur", memory: "Mémoire", gpus: "Cartes graphiques", disks: "Disques", volumes: "Volumes",
           adapters: "Réseau", antivirus: "Antivirus", errors: "Erreurs de l'analyse" }
  },
  en: {
    title: "Diagnostic report", score: "Score", previous: "Previous report", noReport: "No report yet.",
    findings: "Findings", noFindings: "No problem found.", action: "What to do", measured: "Measured", threshold: "Threshold",
    source: "Source", fix: "Fix", fixing: "Fixing…", fixed: "Fixed", uninstall: "Uninstall", pdf: "PDF",
    theme: "Theme", components: "Components", sections: "Details", reinstall: "A clean reinstall of Windows is advised.",
    machine: "PC", date: "Date", profile: "Scan", history: "History",
    severity: { critical: "Critical", warning: "Warning", info: "Info" },
    categories: { hardware: "Hardware", storage: "Storage", system: "System", security: "Security", stability: "Stability",
                  performance: "Performance", network: "Network", software: "Software" },
    sec: { os: "Windows", cpu: "Processor", memory: "Memory", gpus: "Graphics cards", disks: "Disks", volumes: "Volumes",
           adapters: "Network", antivirus: "Antivirus", errors: "Scan errors" }
  }
};
