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
           adapters: "Réseau", antivirus: "Antivirus", errors: "Erreurs de l'analyse", stress: "Tests de stabilité",
           games: "Tests en jeu", tests: "Tests" },
    duration: "Durée", errors: "Erreurs", cpuTemp: "Temp. processeur", gpuTemp: "Temp. carte graphique", avg: "Moyenne", min: "Min", max: "Max",
    loss: "Pertes", speed: "Débit Internet", download: "Réception", upload: "Envoi", latency: "Latence", read: "Lecture",
    write: "Écriture", read4k: "Lecture 4K", write4k: "Écriture 4K", mbs: "Mo/s",
    winsat: { cpu: "Processeur", memory: "Mémoire", graphics: "Graphismes", gaming: "Jeux", disk: "Disque" },
    outcome: { completed: "Terminé", ok: "OK", repaired: "Réparé", corrupt: "Fichiers corrompus", failed: "Échec", timeout: "Délai dépassé",
               "no-game": "Aucun jeu", "aborted-error": "Arrêté : erreur de calcul", "aborted-temperature": "Arrêté : température",
               "aborted-tdr": "Arrêté : pilote graphique", "aborted-whea": "Arrêté : erreur matérielle", "aborted-user": "Arrêté par l'utilisateur" }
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
           adapters: "Network", antivirus: "Antivirus", errors: "Scan errors", stress: "Stability tests",
           games: "Game tests", tests: "Tests" },
    duration: "Duration", errors: "Errors", cpuTemp: "CPU temp.", gpuTemp: "GPU temp.", avg: "Average", min: "Min", max: "Max",
    loss: "Loss", speed: "Internet speed", download: "Download", upload: "Upload", latency: "Latency", read: "Read",
    write: "Write", read4k: "4K read", write4k: "4K write", mbs: "MB/s",
    winsat: { cpu: "Processor", memory: "Memory", graphics: "Graphics", gaming: "Gaming", disk: "Disk" },
    outcome: { completed: "Completed", ok: "OK", repaired: "Repaired", corrupt: "Corrupted files", failed: "Failed", timeout: "Timed out",
               "no-game": "No game", "aborted-error": "Stopped: calculation error", "aborted-temperature": "Stopped: temperature",
               "aborted-tdr": "Stopped: graphics driver", "aborted-whea": "Stopped: hardware error", "aborted-user": "Stopped by the user" }
  }
};
